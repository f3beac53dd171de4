/*
 * Produces the HTML page that the task pane loads into WebView2 to show a PDF with PDF.js and let
 * the user draw, move, resize, comment on, review and delete text, sum and table clip rectangles.
 * The method only assembles a string, filling colour and icon tokens from the accent, three clip
 * colours and three embedded images. At run time the page reports user actions to the host as
 * prefixed strings through postMessage, such as cliprect:, clipupdate:, clipdelete:, cliprot: and
 * rendered. The host drives it back through window functions the page defines, such as armClip,
 * focusClip, restoreClip and setSearchHits.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor.TaskPanes
{
    public sealed partial class PdfTaskPaneHost : UserControl
    {
        /// <summary>
        /// The page keeps each clip's geometry as fractions of the displayed page plus inches,
        /// where data-win and data-hin are the page's points divided by 72, swapped at 90 or 270
        /// degrees. For example, a 612 by 792 point page gives 8.5 by 11, so xPct 0.1 becomes xIn
        /// 0.85, and after a 90 degree turn the width reads 11. Every re-render redraws from the
        /// clips array, not from the DOM, and each renderAll bumps renderGen so an older page chain
        /// stops. On rotation, cliprot: is posted before the clipupdate: messages of the migrated
        /// clips.
        /// </summary>
        private string BuildViewerHtml()
        {
            // Builds the accent as a decimal "R,G,B" triple for use inside rgba(%RGB%,alpha); the
            // alpha of _accent is ignored. For example, a color of 0,120,212 yields "0,120,212",
            // giving rgba(0,120,212,0.14) on hover.
            string accent = _accent.R + "," + _accent.G + "," + _accent.B;
            // Verbatim C# string, so every double quote the page needs is written doubled (""),
            // including those inside the JavaScript and SVG markup; a single quote ends the
            // literal. Five kinds of %NAME% tokens are replaced afterwards, so no other text in
            // the page may contain those exact spellings. The CSS and script rely on a fixed
            // contract with the host. The page is loaded with the query parameters file, clips,
            // rot, focus and clipmode. It fetches './'+file, './'+clips, './'+rot, './pdf.min.js'
            // and './pdf.worker.min.js' relative to its own location, so they must all be served
            // from the same folder. A missing or unreadable clips file becomes an empty list, and
            // a missing rot file becomes an empty map, rather than an error.
            string html = @"<!doctype html><html><head><meta charset=""utf-8""><style>
  html,body{margin:0;height:100%;overflow:hidden;background:#F3F2F1;font-family:'Segoe UI',sans-serif;}
  #viewer{position:absolute;left:0;right:0;top:0;bottom:0;overflow:auto;padding:16px 0 92px;box-sizing:border-box;}
  /* Cadre de mise en page : réserve la bbox AFFICHÉE (permutée quand la page est tournée à 90/270). */
  .pageframe{position:relative;margin:0 auto 16px;}
  /* Page (canvas + calques) redressée par PDF.js (rendu natif), centrée dans son cadre via translate. */
  .page{position:absolute;left:50%;top:50%;background:#fff;box-shadow:0 1px 6px rgba(0,0,0,0.18);}
  .page canvas{display:block;width:100%;height:100%;}
  /* Contrôle de rotation par page (aide au clip) : DANS le cadre, ne tourne pas avec la page. */
  .rotctl{position:absolute;top:6px;right:6px;display:none;gap:4px;z-index:6;}
  .pageframe:hover .rotctl{display:flex;}
  .rotbtn{width:26px;height:26px;padding:0;border:none;border-radius:6px;background:rgba(0,0,0,0.55);
          color:#fff;font:600 15px 'Segoe UI Symbol','Segoe UI',sans-serif;line-height:26px;
          text-align:center;cursor:pointer;box-shadow:0 1px 3px rgba(0,0,0,0.25);}
  .rotbtn:hover{background:rgba(0,0,0,0.80);}
  #msg{position:absolute;left:0;right:0;top:42%;text-align:center;color:#605E5C;padding:0 24px;}
  /* Mode sélection : curseur en croix sur tout le document + neutralise la sélection de texte. */
  body.selecting #viewer{cursor:crosshair;}
  body.selecting .page,body.selecting .page canvas{cursor:crosshair;}
  body.selecting{user-select:none;-webkit-user-select:none;}
  /* Rectangle de clip : bleu de l'icône, forte transparence. Persiste après tracé.
     Interactif : déplaçable (corps, curseur move) et redimensionnable (poignées). */
  .cliprect{position:absolute;background:rgba(%CLIP_RGB%,0.18);
            border:1.5px solid rgba(%CLIP_RGB%,0.95);box-sizing:border-box;cursor:move;}
  /* Somme Clip : rectangle ROUGE (couleur de l'icône « Somme Clip »). */
  .cliprect.sum{background:rgba(%CLIP_RGB_SUM%,0.18);border-color:rgba(%CLIP_RGB_SUM%,0.95);}
  /* Somme Clip — zone ADDITIONNELLE (Shift+drag) : même rouge mais bordure tiretée pour signaler
     qu'il s'agit d'une zone rattachée à un clip principal (et non d'un clip indépendant). */
  .cliprect.sum.extra{border-style:dashed;}
  /* Table Clip : rectangle ORANGE (couleur de l'icône « Table Clip »). */
  .cliprect.table{background:rgba(%CLIP_RGB_TABLE%,0.12);border-color:rgba(%CLIP_RGB_TABLE%,0.95);}
  /* Poignées de redimensionnement : visibles au survol du rectangle. */
  .handle{position:absolute;width:10px;height:10px;background:#fff;
          border:1.5px solid rgba(%CLIP_RGB%,0.95);border-radius:2px;box-sizing:border-box;display:none;}
  .cliprect.sum .handle{border-color:rgba(%CLIP_RGB_SUM%,0.95);}
  .cliprect.table .handle{border-color:rgba(%CLIP_RGB_TABLE%,0.95);}
  .cliprect:hover .handle{display:block;}
  /* Séparateurs internes d'un Table Clip : trait fin orange + bande de saisie 6px pour l'attraper.
     box-sizing:CONTENT-BOX (et non border-box) : la largeur/hauteur de 1,5px est le CONTENU peint
     (background-clip:padding-box), les bordures transparentes de 3px de part et d'autre ne servent QUE
     de zone de clic. En border-box, les 6px de bordures écrasaient la padding-box à 0 → trait invisible. */
  .tsep{position:absolute;background:rgba(%CLIP_RGB_TABLE%,0.9);box-sizing:content-box;
         pointer-events:auto;z-index:2;}
  .tsep.col{top:0;bottom:0;width:1.5px;cursor:ew-resize;margin-left:-4px;border-left:4px solid transparent;border-right:4px solid transparent;background-clip:padding-box;}
  .tsep.row{left:0;right:0;height:1.5px;cursor:ns-resize;margin-top:-4px;border-top:4px solid transparent;border-bottom:4px solid transparent;background-clip:padding-box;}
  /* Croix de suppression d'un séparateur : posée SUR le séparateur (dans le rectangle) pour rester
     atteignable — l'ancienne position (au-dessus/à gauche, hors du rectangle) créait une zone morte de
     survol et la croix se refermait avant d'être cliquée. Pastille pour la rendre bien visible/cliquable. */
  .tsep .tdel{position:absolute;width:16px;height:16px;line-height:15px;text-align:center;
              color:#fff;background:#C0392B;border-radius:50%;cursor:pointer;
              font:700 13px 'Segoe UI',sans-serif;display:none;z-index:5;
              box-shadow:0 1px 3px rgba(0,0,0,0.35);}
  .tsep.col .tdel{left:-7px;top:2px;}      /* en haut de la colonne, dans le rectangle */
  .tsep.row .tdel{left:2px;top:-7px;}      /* à gauche de la ligne, sur la ligne */
  .tsep:hover .tdel, .tdel:hover{display:block;}
  /* Mini-toolbar d'un Table Clip (boutons « + col » / « + ligne »), juste au-dessus du rectangle, au
     survol. Ancrée AU RAS (bottom:100%) avec 2px de recouvrement (margin-bottom:-2px) : pas de bande
     morte entre le rectangle et la barre → on peut atteindre les boutons sans que la barre se referme. */
  /* Barre bascule Colonnes/Lignes : pilule horizontale au-dessus du bord SUPÉRIEUR GAUCHE du tableau
     (bottom:100%, left:0). Recouvrement -2px (pas de gap → pas de zone morte de survol, cf. historique).
     Reste affichée quand le tableau est sélectionné (après un clic), pour ne pas dépendre du survol. */
  .ttools{position:absolute;left:0;bottom:100%;margin-bottom:-2px;
          display:none;gap:4px;flex-direction:row;white-space:nowrap;z-index:6;
          background:rgba(255,255,255,0.92);border-radius:7px;padding:3px 4px;
          box-shadow:0 1px 4px rgba(0,0,0,0.22);}
  .cliprect.table:hover .ttools, .ttools:hover, .cliprect.table.selected .ttools{display:flex;}
  /* Boutons bascule « Colonnes » / « Lignes » : choisit le type de séparateur affiché/édité.
     Le bouton actif est plein orange, l'autre est blanc bordé orange. */
  .tbtn{background:#fff;color:rgba(%CLIP_RGB_TABLE%,1);border:1px solid rgba(%CLIP_RGB_TABLE%,0.6);
        border-radius:4px;padding:3px 8px;font:600 11px 'Segoe UI',sans-serif;cursor:pointer;
        box-shadow:0 1px 3px rgba(0,0,0,0.15);}
  .tbtn:hover{background:rgba(%CLIP_RGB_TABLE%,0.15);}
  .tbtn.active{background:rgba(%CLIP_RGB_TABLE%,1);color:#fff;border-color:rgba(%CLIP_RGB_TABLE%,1);}
  .tbtn.active:hover{background:rgba(%CLIP_RGB_TABLE%,0.9);}
  /* Séparateur « fantôme » : prévisualisation semi-transparente qui suit le curseur au survol du corps
     d'un Table Clip ; un clic la confirme (addSep) à cet endroit. pointer-events:none → le clic est capté
     par le corps du rectangle, pas par le fantôme. Orientation selon le mode (col=vertical, row=horizontal). */
  .tghost{position:absolute;background:rgba(%CLIP_RGB_TABLE%,0.45);pointer-events:none;z-index:3;display:none;}
  .tghost.col{top:0;bottom:0;width:2px;margin-left:-1px;}
  .tghost.row{left:0;right:0;height:2px;margin-top:-1px;}
  .handle.nw{left:-6px;top:-6px;cursor:nwse-resize;}
  .handle.n {left:50%;top:-6px;transform:translateX(-50%);cursor:ns-resize;}
  .handle.ne{right:-6px;top:-6px;cursor:nesw-resize;}
  .handle.e {right:-6px;top:50%;transform:translateY(-50%);cursor:ew-resize;}
  .handle.se{right:-6px;bottom:-6px;cursor:nwse-resize;}
  .handle.s {left:50%;bottom:-6px;transform:translateX(-50%);cursor:ns-resize;}
  .handle.sw{left:-6px;bottom:-6px;cursor:nesw-resize;}
  .handle.w {left:-6px;top:50%;transform:translateY(-50%);cursor:ew-resize;}
  /* Bouton de suppression : simple croix rouge (sans fond), haut-droite, visible au survol.
     Ombre blanche pour rester lisible au-dessus du contenu PDF. */
  .del{position:absolute;right:-9px;top:-26px;width:22px;height:22px;line-height:22px;
       text-align:center;color:#C0392B;cursor:pointer;font:700 23px 'Segoe UI',sans-serif;
       display:none;text-shadow:0 0 2px #fff,0 0 2px #fff,0 1px 2px rgba(255,255,255,0.9);}
  .cliprect:hover .del,.cliprect.selected .del{display:block;}
  .cliprect.selected{outline:2px solid rgba(0,120,212,0.7);outline-offset:1px;}
  /* Icône commentaire : petit carré en bas à droite, à l'extérieur du rectangle (diagonale). */
  .cmt-toggle{position:absolute;right:-3px;bottom:-3px;transform:translate(100%,100%);
              width:22px;height:22px;
              background:#fff;border:1.5px solid rgba(0,0,0,0.25);border-radius:4px;
              cursor:pointer;display:none;z-index:7;
              box-shadow:0 1px 3px rgba(0,0,0,0.15);color:#605E5C;}
  .cmt-toggle svg{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);}
  .cmt-toggle:hover{border-color:rgba(0,120,212,0.7);color:rgba(0,120,212,1);}
  .cmt-toggle.has-comments{display:block;background:rgba(0,120,212,0.08);border-color:rgba(0,120,212,0.5);color:rgba(0,120,212,1);}
  .cmt-toggle.has-comments svg{display:none;}
  .cliprect:hover .cmt-toggle,.cliprect.selected .cmt-toggle{display:block;}
  /* Badge compteur de commentaires : centré dans le carré. */
  .cmt-badge{position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);
             min-width:14px;height:14px;
             background:rgba(0,120,212,1);color:#fff;border-radius:7px;
             font:700 9px 'Segoe UI',sans-serif;line-height:14px;text-align:center;padding:0 3px;}
  /* Popup de commentaires : positionnée en fixed pour rester toujours visible. */
  .cmt-popup{position:fixed;width:260px;
             background:#fff;border:1px solid rgba(0,0,0,0.12);border-radius:8px;
             box-shadow:0 4px 16px rgba(0,0,0,0.15);z-index:20;display:none;
             font:400 12px 'Segoe UI',sans-serif;color:#242424;overflow:hidden;}
  .cmt-popup.open{display:flex;flex-direction:column;}
  .cmt-list{max-height:180px;overflow-y:auto;padding:8px 10px 4px;}
  .cmt-list:empty::before{content:'Aucun commentaire';display:block;color:#8a8886;font-style:italic;
                          text-align:center;padding:8px 0;}
  .cmt-item{margin-bottom:8px;}
  .cmt-meta{font:400 10.5px 'Segoe UI',sans-serif;color:#605E5C;}
  .cmt-meta .cmt-author{font:700 12.5px 'Segoe UI',sans-serif;color:rgba(0,120,212,1);}
  .cmt-meta .cmt-date{font-weight:400;color:#8a8886;margin-left:6px;}
  .cmt-body{margin-top:2px;line-height:1.35;word-break:break-word;}
  .cmt-input-row{display:flex;border-top:1px solid rgba(0,0,0,0.08);padding:6px 8px;gap:6px;align-items:center;}
  .cmt-input{flex:1;border:1px solid rgba(0,0,0,0.15);border-radius:5px;padding:4px 8px;
             font:400 12px 'Segoe UI',sans-serif;outline:none;resize:none;min-height:26px;
             line-height:1.3;max-height:60px;}
  .cmt-input:focus{border-color:rgba(0,120,212,0.7);}
  .cmt-send{width:28px;height:28px;border:none;border-radius:6px;cursor:pointer;
            background:rgba(0,120,212,0.9);color:#fff;font:700 14px 'Segoe UI',sans-serif;
            line-height:28px;text-align:center;flex-shrink:0;padding:0;}
  .cmt-send:hover{background:rgba(0,120,212,1);}
  /* Mise en évidence quand on arrive depuis la cellule liée. */
  @keyframes clipflash{
    0%{box-shadow:0 0 0 3px rgba(%CLIP_RGB%,0.95),0 0 16px 5px rgba(%CLIP_RGB%,0.7);}
    100%{box-shadow:0 0 0 0 rgba(%CLIP_RGB%,0);}
  }
  @keyframes clipflashsum{
    0%{box-shadow:0 0 0 3px rgba(%CLIP_RGB_SUM%,0.95),0 0 16px 5px rgba(%CLIP_RGB_SUM%,0.7);}
    100%{box-shadow:0 0 0 0 rgba(%CLIP_RGB_SUM%,0);}
  }
  .cliprect.flash{animation:clipflash 1.5s ease-out;}
  .cliprect.sum.flash{animation:clipflashsum 1.5s ease-out;}
  /* Surlignages de recherche plein texte (toutes les occurrences ; la courante est accentuée). */
  .searchhit{position:absolute;background:rgba(255,213,0,0.38);border:1px solid rgba(235,165,0,0.9);
             border-radius:2px;box-sizing:border-box;pointer-events:none;}
  .searchhit.current{background:rgba(255,150,0,0.55);border-color:rgba(210,110,0,1);
                     box-shadow:0 0 0 2px rgba(255,150,0,0.55);}
  @keyframes searchflash{0%{box-shadow:0 0 0 3px rgba(255,150,0,0.95),0 0 16px 5px rgba(255,150,0,0.7);}
                         100%{box-shadow:0 0 0 0 rgba(255,150,0,0);}}
  .searchhit.flash{animation:searchflash 1.2s ease-out;}
  /* Bouton « Extraire » sur chaque résultat de recherche : visible au survol, cliquable malgré le
     pointer-events:none du parent (pointer-events:auto local). Pastille compacte à droite du hit. */
  .extract-btn{position:absolute;right:-66px;top:50%;transform:translateY(-50%);
               pointer-events:auto;cursor:pointer;display:none;z-index:8;
               background:rgba(%CLIP_RGB%,0.92);color:#fff;border:none;border-radius:5px;
               padding:2px 7px;font:600 10.5px 'Segoe UI',sans-serif;white-space:nowrap;
               box-shadow:0 1px 4px rgba(0,0,0,0.22);line-height:18px;}
  .extract-btn:hover{background:rgba(%CLIP_RGB%,1);box-shadow:0 2px 6px rgba(0,0,0,0.30);}
  .searchhit:hover,.searchhit.current{pointer-events:auto;}
  .searchhit:hover .extract-btn,.searchhit.current .extract-btn{display:block;}
  #clipbar{position:absolute;left:0;right:0;bottom:0;z-index:10;display:flex;flex-direction:column;align-items:stretch;
           background:rgba(255,255,255,0.55);
           backdrop-filter:blur(10px);-webkit-backdrop-filter:blur(10px);
           border-top:1px solid rgba(0,0,0,0.10);box-shadow:0 -2px 10px rgba(0,0,0,0.10);}
  #clipbuttons{display:flex;gap:8px;justify-content:center;padding:6px 12px 2px;}
  #clipfooterrow{display:flex;align-items:center;background:#fff;min-height:28px;}
  #clipfooter{flex:1;padding:0 12px;text-align:left;font:600 12px 'Segoe UI',sans-serif;color:#8a8886;
              white-space:nowrap;overflow:hidden;text-overflow:ellipsis;line-height:28px;}
  #clipfooter.approved{color:#0b7a3e;}
  #clipfooter.rejected{color:#c42b1c;}
  #reviewbtns{display:none;flex-shrink:0;padding:0 8px;gap:6px;}
  #reviewbtns.visible{display:flex;}
  .reviewpill{border:none;border-radius:14px;padding:3px 12px;font:600 11px 'Segoe UI',sans-serif;
              cursor:pointer;transition:filter .12s,background .15s;line-height:20px;
              display:inline-flex;align-items:center;gap:4px;}
  .reviewpill:hover{filter:brightness(0.88);}
  .reviewpill svg{width:12px;height:12px;flex-shrink:0;}
  #rbtn-approve{background:#dff6dd;color:#0b7a3e;}
  #rbtn-reject{background:#fde7e9;color:#c42b1c;}
  #rbtn-approve.active{background:#0b7a3e;color:#fff;}
  #rbtn-reject.active{background:#c42b1c;color:#fff;}
  .clip{flex:1;max-width:160px;display:flex;flex-direction:column;align-items:center;gap:5px;
        background:rgba(255,255,255,0.78);border:1px solid rgba(0,0,0,0.10);border-radius:9px;
        padding:8px 6px;cursor:pointer;font:600 13.5px 'Segoe UI',sans-serif;color:#242424;
        transition:background .12s,border-color .12s;}
  .clip:hover{background:rgba(%RGB%,0.14);border-color:rgba(%RGB%,0.55);}
  .clip:active{background:rgba(%RGB%,0.24);}
  /* Bouton actif = mode sélection en cours (teinte de l'icône : bleu Texte, rouge Somme, orange Table). */
  .clip.active{background:rgba(%CLIP_RGB%,0.20);border-color:rgba(%CLIP_RGB%,0.70);}
  #btn-sum.active{background:rgba(%CLIP_RGB_SUM%,0.20);border-color:rgba(%CLIP_RGB_SUM%,0.70);}
  #btn-table.active{background:rgba(%CLIP_RGB_TABLE%,0.20);border-color:rgba(%CLIP_RGB_TABLE%,0.70);}
  .clip img{width:36px;height:36px;pointer-events:none;}
  .clip span{pointer-events:none;}
</style></head><body>
  <div id=""viewer""><div id=""msg"">Chargement…</div></div>
  <div id=""clipbar"">
    <div id=""clipbuttons"">
      <button id=""btn-text"" class=""clip"" onclick=""toggleTextClip()""><img src=""%IMG_TEXT%""><span>Texte</span></button>
      <button id=""btn-sum"" class=""clip"" onclick=""toggleSumClip()""><img src=""%IMG_SUM%""><span>Somme</span></button>
      <button id=""btn-table"" class=""clip"" onclick=""toggleTableClip()""><img src=""%IMG_TABLE%""><span>Tableau</span></button>
    </div>
    <div id=""clipfooterrow"">
      <div id=""clipfooter""></div>
      <div id=""reviewbtns"">
        <button id=""rbtn-approve"" class=""reviewpill""><svg viewBox=""0 0 12 12"" fill=""none""><path d=""M10 3L4.5 8.5L2 6"" stroke=""currentColor"" stroke-width=""1.67"" stroke-linecap=""round"" stroke-linejoin=""round""/></svg>Valider</button>
        <button id=""rbtn-reject""  class=""reviewpill""><svg viewBox=""0 0 12 12"" fill=""none""><path d=""M9 3L3 9M3 3l6 6"" stroke=""currentColor"" stroke-width=""1.67"" stroke-linecap=""round""/></svg>Refuser</button>
      </div>
    </div>
  </div>
  <script src=""./pdf.min.js""></script>
  <script>
    function send(k){ window.chrome.webview.postMessage('clip:'+k); }
    function qp(n){ var m=new RegExp('[?&]'+n+'=([^&#]*)').exec(location.search); return m?decodeURIComponent(m[1]):null; }
    var viewer=document.getElementById('viewer');
    var file=qp('file'); var clipsFile=qp('clips'); var rotFile=qp('rot'); var focusId=qp('focus'); var pdfDoc=null;
    var clipMode=qp('clipmode'); // 'text'/'sum' → armer ce mode dès l'ouverture (déclenché par le bouton ruban)
    var clips=[];               // clips persistés + tracés dans la session
    var tableEditMode={};       // par clip Table (id → 'col'|'row') : type de séparateur affiché/édité (défaut 'col'), non persisté
    var searchHits=[];          // résultats de recherche plein texte {pageIndex,xPct,yPct,wPct,hPct}
    var searchCur=-1;           // index du résultat courant (accentué)
    var searchQuery='';         // requête de recherche courante (pour le bouton Extraire : text vs sum)
    var armedType='';           // mode enclenché ('' / 'text' / 'sum'), mutuellement exclusif, persistant
    var active=false;           // armé ET aperçu au premier plan → croix de visée + tracé autorisés
    var userZoom=1;             // zoom utilisateur (Ctrl+molette), multiplicateur du fit-to-width
    var draw=null;              // tracé en cours {pageEl,x0,y0,el,addingToSum}
    var lastSumClipId='';       // dernier Somme Clip créé/édité — cible des Shift+drag (multi-zones)
    var selectedClip=null;      // {el,clip} — dernier clip cliqué, supprimable par touche Suppr
    var selectedClipEl=null;    // élément DOM du clip sélectionné (contour accentué)
    function selectClip(el,c){
      if(selectedClipEl) selectedClipEl.classList.remove('selected');
      selectedClip=c; selectedClipEl=el;
      if(el) el.classList.add('selected');
      showClipFooter(c);
    }
    function showClipFooter(c){
      var ft=document.getElementById('clipfooter');
      var rb=document.getElementById('reviewbtns');
      var ba=document.getElementById('rbtn-approve');
      var br=document.getElementById('rbtn-reject');
      if(!ft) return;
      ft.className='';
      if(rb){rb.className='reviewbtns';ba.className='reviewpill';br.className='reviewpill';}
      if(!c){ft.textContent='Cliquez sur une extraction pour voir ses informations';return;}
      if(c.reviewStatus==='approved'||c.reviewStatus==='rejected'){
        var svgIcon=c.reviewStatus==='approved'
          ?'<svg style=""width:13px;height:13px;vertical-align:-2px;margin-right:2px"" viewBox=""0 0 12 12"" fill=""none""><path d=""M10 3L4.5 8.5L2 6"" stroke=""currentColor"" stroke-width=""1.67"" stroke-linecap=""round"" stroke-linejoin=""round""/></svg>'
          :'<svg style=""width:13px;height:13px;vertical-align:-2px;margin-right:2px"" viewBox=""0 0 12 12"" fill=""none""><path d=""M9 3L3 9M3 3l6 6"" stroke=""currentColor"" stroke-width=""1.67"" stroke-linecap=""round""/></svg>';
        var label=c.reviewStatus==='approved'?'Validé':'Refusé';
        var parts2=[label];
        if(c.reviewedBy) parts2.push('par '+c.reviewedBy);
        if(c.reviewedUtc){
          try{var d2=new Date(c.reviewedUtc);if(!isNaN(d2)&&d2.getFullYear()>2000){parts2.push('le '+d2.toLocaleDateString('fr-FR')+' '+d2.toLocaleTimeString('fr-FR',{hour:'2-digit',minute:'2-digit'}));}}catch(_){}
        }
        ft.innerHTML=svgIcon;
        ft.appendChild(document.createTextNode(parts2.join(' ')));
        ft.className=c.reviewStatus;
        if(rb){
          rb.className='reviewbtns visible';
          if(c.reviewStatus==='approved') ba.className='reviewpill active';
          else br.className='reviewpill active';
        }
      } else {
        var parts=[];
        if(c.createdBy) parts.push('Extrait par '+c.createdBy);
        if(c.createdUtc){
          try{var d=new Date(c.createdUtc);if(!isNaN(d)&&d.getFullYear()>2000){parts.push('le '+d.toLocaleDateString('fr-FR')+' '+d.toLocaleTimeString('fr-FR',{hour:'2-digit',minute:'2-digit'}));}}catch(_){}
        }
        ft.textContent=parts.length?parts.join(' '):'Cliquez sur une extraction pour voir ses informations';
        if(rb) rb.className='reviewbtns visible';
      }
    }
    function reviewClip(status){
      if(!selectedClip) return;
      var c=selectedClip;
      var toggle=(c.reviewStatus===status)?null:status;
      c.reviewStatus=toggle;
      c.reviewedBy=null; c.reviewedUtc=null;
      showClipFooter(c);
      window.chrome.webview.postMessage('clipreview:'+JSON.stringify({id:c.id,status:toggle}));
    }
    document.getElementById('rbtn-approve').addEventListener('click',function(e){e.stopPropagation();reviewClip('approved');});
    document.getElementById('rbtn-reject').addEventListener('click',function(e){e.stopPropagation();reviewClip('rejected');});
    document.addEventListener('keydown', function(e){
      if(!selectedClip || !selectedClipEl) return;
      if(e.key==='Delete'||e.key==='Backspace'){
        e.preventDefault();
        var el=selectedClipEl, c=selectedClip;
        selectedClip=null; selectedClipEl=null;
        deleteClip(el,c);
      }
    });
    document.addEventListener('mousedown', function(e){
      // Ferme la popup commentaire ouverte si le clic est hors de celle-ci.
      if(openCommentPopup && (!e.target.closest || !e.target.closest('.cmt-popup,.cmt-toggle'))){
        openCommentPopup.el.classList.remove('open'); openCommentPopup=null;
      }
      if(!closestPage(e.target)) return;
      if(!e.target.closest||!e.target.closest('.cliprect')) selectClip(null,null);
    });
    viewer.addEventListener('scroll', function(){
      if(openCommentPopup) positionCommentPopup(openCommentPopup.el,openCommentPopup.tog);
    }, {passive:true});
    if(window.pdfjsLib){ pdfjsLib.GlobalWorkerOptions.workerSrc='./pdf.worker.min.js'; }
    function clearViewer(){
      var popups=document.body.querySelectorAll('.cmt-popup');
      for(var i=0;i<popups.length;i++) popups[i].parentNode.removeChild(popups[i]);
      openCommentPopup=null;
      while(viewer.firstChild) viewer.removeChild(viewer.firstChild);
    }
    function showMsg(t){ clearViewer(); var d=document.createElement('div'); d.id='msg'; d.textContent=t; viewer.appendChild(d); }

    /* --- Modes sélection (boutons Texte Clip / Somme Clip) ---
       'armedType' ('' / 'text' / 'sum') = bouton enclenché (persistant, mutuellement exclusif) ;
       'active' = armedType non vide ET aperçu au premier plan. La croix de visée et le tracé ne
       valent que si 'active'. Ainsi :
        - re-clic du bouton → désarme et rend le clavier à Excel (cf. OnClipMode add-in) ;
        - clic sur l'autre bouton → bascule de mode (l'ancien se désarme) ;
        - clic dans le classeur (blur) → suspend la visée (armedType conservé) et rend le clavier ;
        - re-clic sur l'aperçu (focus) → réactive la visée sans toucher au bouton. */
    function refreshMode(){
      active = armedType!=='' && document.hasFocus();
      document.body.classList.toggle('selecting',active);
      var bt=document.getElementById('btn-text');  if(bt) bt.classList.toggle('active',armedType==='text');
      var bs=document.getElementById('btn-sum');   if(bs) bs.classList.toggle('active',armedType==='sum');
      var ba=document.getElementById('btn-table'); if(ba) ba.classList.toggle('active',armedType==='table');
    }
    function toggleClip(type){
      armedType = (armedType===type) ? '' : type; // re-clic = désarme ; sinon arme (et désarme l'autre)
      refreshMode();
      window.chrome.webview.postMessage('clipmode:'+(armedType===''?'off':armedType));
    }
    function toggleTextClip(){ toggleClip('text'); }
    function toggleSumClip(){ toggleClip('sum'); }
    function toggleTableClip(){ toggleClip('table'); }
    // Armement explicite depuis le ruban : on arme ET on active la visée tout de suite (sans attendre
    // que la WebView ait le focus). Le clavier reste à Excel ; le 1er clic dans l'aperçu trace. Les
    // écouteurs focus/blur prennent le relais ensuite.
    window.armClip=function(type){
      armedType=type; active=true; // visée forcée même si la WebView n'a pas le focus (le clavier reste à Excel)
      document.body.classList.add('selecting');
      var bt=document.getElementById('btn-text');  if(bt) bt.classList.toggle('active',type==='text');
      var bs=document.getElementById('btn-sum');   if(bs) bs.classList.toggle('active',type==='sum');
      var ba=document.getElementById('btn-table'); if(ba) ba.classList.toggle('active',type==='table');
    };
    // L'aperçu reprend le focus → on (ré)active la visée si le mode est armé.
    window.addEventListener('focus', function(){ refreshMode(); });
    // L'aperçu perd le focus (clic dans le classeur) → on suspend la visée et on rend
    // explicitement le clavier à Excel (contourne la rétention de focus de la WebView en CTP).
    window.addEventListener('blur', function(){
      refreshMode();
      window.chrome.webview.postMessage('clipblur');
    });

    /* --- Dessin / persistance des rectangles --- */
    function applyPct(el,c){
      el.style.left=(c.xPct*100)+'%'; el.style.top=(c.yPct*100)+'%';
      el.style.width=(c.wPct*100)+'%'; el.style.height=(c.hPct*100)+'%';
    }
    function deleteClip(el,c){
      if(selectedClipEl===el) selectClip(null,null);
      if(el && el._cmtPopup && el._cmtPopup.parentNode) el._cmtPopup.parentNode.removeChild(el._cmtPopup);
      if(el && el.parentNode) el.parentNode.removeChild(el);
      // Somme Clip multi-zones : retire aussi tous les rectangles « extra » de ce clip (potentiellement
      // sur d'autres pages). Le clip est supprimé en bloc côté C# (OnClipDelete).
      if(c.type==='sum'){
        var ex=viewer.querySelectorAll('.cliprect.extra[data-clip-id=""'+c.id+'""]');
        for(var k=0;k<ex.length;k++){ if(ex[k].parentNode) ex[k].parentNode.removeChild(ex[k]); }
        if(lastSumClipId===c.id) lastSumClipId='';
      }
      var i=clips.indexOf(c); if(i>=0) clips.splice(i,1);
      window.chrome.webview.postMessage('clipdelete:'+c.id);
    }
    function drawClip(pageEl,c){
      var el=document.createElement('div');
      el.className='cliprect'+(c.type==='sum'?' sum':(c.type==='table'?' table':''));
      el.setAttribute('data-clip-id',c.id);
      el.title=(c.type==='sum'?'Somme Clip':(c.type==='table'?'Table Clip — bascule Colonnes/Lignes en haut ; cliquez dans le cadre pour ajouter un séparateur, glissez pour déplacer':'Texte Clip'));
      applyPct(el,c);
      // Poignées de redimensionnement (coins + milieux d'arêtes).
      ['nw','n','ne','e','se','s','sw','w'].forEach(function(dir){
        var hd=document.createElement('div'); hd.className='handle '+dir;
        hd.addEventListener('mousedown', function(e){ selectClip(el,c); beginEdit(el,c,dir,e); });
        el.appendChild(hd);
      });
      // Croix de suppression.
      var del=document.createElement('div'); del.className='del'; del.title='Supprimer'; del.textContent='×';
      del.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); }); // ni tracé ni déplacement
      del.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); deleteClip(el,c); });
      el.appendChild(del);
      // Corps du rectangle = déplacement (ignore les clics sur une poignée ou la croix).
      // Table Clip : le corps a un comportement DÉDIÉ (clic = ajouter un séparateur du type courant,
      // glisser = déplacer), installé par setupTableBody — on n'ajoute donc PAS le déplacement générique.
      if(c.type!=='table'){
        el.addEventListener('mousedown', function(e){ if(e.target===el){ selectClip(el,c); beginEdit(el,c,'move',e); } });
      }
      pageEl.appendChild(el);
      // Séparateurs de Table Clip : APRÈS l'attachement à la page (el.parentNode disponible → canonKind
      // et positionTableTools lisent la vraie rotation via pageRotOf, sinon crash sur parentNode null).
      if(c.type==='table'){ buildTableSeparators(el,c); setupTableBody(el,c); }
      // Mémorise un Somme Clip cliqué/sélectionné comme cible des prochains Shift+drag.
      if(c.type==='sum'){
        el.addEventListener('mousedown', function(){ lastSumClipId=c.id; }, true);
      }
      // Icône commentaire (bas-droite) + popup.
      buildCommentUI(el,c);
      return el;
    }

    /* --- Commentaires sur les clips --- */
    var openCommentPopup=null; // {el,clipId} — une seule popup ouverte à la fois
    function positionCommentPopup(popup,tog){
      var r=tog.getBoundingClientRect();
      var pw=260, ph=popup.offsetHeight||200;
      var spaceBelow=window.innerHeight-r.bottom-8;
      var spaceAbove=r.top-8;
      if(spaceBelow>=ph||spaceBelow>=spaceAbove){
        popup.style.top=(r.bottom+4)+'px'; popup.style.bottom='auto';
      } else {
        popup.style.bottom=(window.innerHeight-r.top+4)+'px'; popup.style.top='auto';
      }
      var left=r.right-pw;
      if(left<4) left=4;
      if(left+pw>window.innerWidth-4) left=window.innerWidth-pw-4;
      popup.style.left=left+'px';
    }
    function buildCommentUI(clipEl,c){
      if(!c.comments) c.comments=[];
      // Icône toggle.
      var tog=document.createElement('div'); tog.className='cmt-toggle'+(c.comments.length?' has-comments':'');
      tog.title='Commentaires';
      tog.innerHTML='<svg width=""12"" height=""12"" viewBox=""0 0 16 16"" fill=""none""><path d=""M2 2h12v9H5.5L2 14V2z"" stroke=""currentColor"" stroke-width=""1.5"" stroke-linejoin=""round"" fill=""none""/></svg>';
      if(c.comments.length){
        var badge=document.createElement('span'); badge.className='cmt-badge'; badge.textContent=c.comments.length;
        tog.appendChild(badge);
      }
      tog.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
      // Popup.
      var popup=document.createElement('div'); popup.className='cmt-popup'; popup.setAttribute('data-cmt-clip',c.id);
      var list=document.createElement('div'); list.className='cmt-list';
      renderComments(list,c.comments);
      var inputRow=document.createElement('div'); inputRow.className='cmt-input-row';
      var inp=document.createElement('textarea'); inp.className='cmt-input'; inp.placeholder='Ajouter un commentaire…'; inp.rows=1;
      var send=document.createElement('button'); send.type='button'; send.className='cmt-send'; send.title='Envoyer'; send.textContent='➤';
      function doSend(){
        var txt=(inp.value||'').trim(); if(!txt) return;
        inp.value='';
        window.chrome.webview.postMessage('clipcomment:'+JSON.stringify({clipId:c.id,text:txt}));
      }
      send.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
      send.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); doSend(); });
      inp.addEventListener('mousedown', function(e){ e.stopPropagation(); });
      inp.addEventListener('keydown', function(e){ if(e.key==='Enter'&&!e.shiftKey){ e.preventDefault(); doSend(); } e.stopPropagation(); });
      inputRow.appendChild(inp); inputRow.appendChild(send);
      popup.appendChild(list); popup.appendChild(inputRow);
      tog.addEventListener('click', function(e){
        e.preventDefault(); e.stopPropagation();
        if(openCommentPopup && openCommentPopup.clipId!==c.id) openCommentPopup.el.classList.remove('open');
        var opening=!popup.classList.contains('open');
        popup.classList.toggle('open');
        openCommentPopup=opening?{el:popup,clipId:c.id,tog:tog}:null;
        if(opening){
          positionCommentPopup(popup,tog);
          setTimeout(function(){ inp.focus(); },50);
        }
      });
      popup.addEventListener('mousedown', function(e){ e.stopPropagation(); });
      clipEl.appendChild(tog);
      clipEl._cmtPopup=popup;
      document.body.appendChild(popup);
    }
    function renderComments(listEl,comments){
      listEl.innerHTML='';
      if(!comments) return;
      for(var i=0;i<comments.length;i++){
        var cm=comments[i];
        var item=document.createElement('div'); item.className='cmt-item';
        var meta=document.createElement('div'); meta.className='cmt-meta';
        var authorSpan=document.createElement('span'); authorSpan.className='cmt-author'; authorSpan.textContent=cm.author||'Anonyme';
        var dateSpan=document.createElement('span'); dateSpan.className='cmt-date';
        dateSpan.textContent=formatCmtDate(cm.utc);
        meta.appendChild(authorSpan); meta.appendChild(dateSpan);
        var body=document.createElement('div'); body.className='cmt-body'; body.textContent=cm.text||'';
        item.appendChild(meta); item.appendChild(body);
        listEl.appendChild(item);
      }
      listEl.scrollTop=listEl.scrollHeight;
    }
    function formatCmtDate(s){
      if(!s) return '';
      try{
        var d=new Date(s);
        if(isNaN(d.getTime())) return '';
        var pad=function(n){return n<10?'0'+n:''+n;};
        return pad(d.getDate())+'/'+pad(d.getMonth()+1)+'/'+d.getFullYear()+' '+pad(d.getHours())+':'+pad(d.getMinutes());
      }catch(_){return '';}
    }
    // Appelé par C# après persistance d'un nouveau commentaire : rafraîchit le clip JS + la popup si ouverte.
    window.updateClipComments=function(clipId,comments){
      for(var i=0;i<clips.length;i++){
        if(clips[i].id===clipId){ clips[i].comments=comments||[]; break; }
      }
      // Met à jour le badge sur l'icône toggle.
      var clipEls=viewer.querySelectorAll('.cliprect[data-clip-id=""'+clipId+'""]');
      for(var k=0;k<clipEls.length;k++){
        var tg=clipEls[k].querySelector('.cmt-toggle');
        if(!tg) continue;
        var n=(comments||[]).length;
        if(n){ tg.classList.add('has-comments'); }else{ tg.classList.remove('has-comments'); }
        var bd=tg.querySelector('.cmt-badge');
        if(n){
          if(!bd){ bd=document.createElement('span'); bd.className='cmt-badge'; tg.appendChild(bd); }
          bd.textContent=n;
        }else if(bd){ bd.parentNode.removeChild(bd); }
      }
      // Rafraîchit la popup si elle est ouverte pour ce clip.
      var pop=document.querySelector('.cmt-popup[data-cmt-clip=""'+clipId+'""].open');
      if(pop){
        var lst=pop.querySelector('.cmt-list');
        if(lst) renderComments(lst,comments||[]);
      }
    };

    /* --- Somme Clip multi-zones : rectangles additionnels (Shift+drag) --- */
    // Dessine UNE zone additionnelle d'un Somme Clip (parent[extraRects][idx]) sur sa page. Déplaçable,
    // redimensionnable et supprimable INDÉPENDAMMENT du rectangle principal. La croix × ne retire QUE
    // cette zone (le clip principal est intact).
    function drawExtraRect(pageEl, parent, idx){
      var er=parent.extraRects[idx];
      var el=document.createElement('div');
      el.className='cliprect sum extra';
      el.setAttribute('data-clip-id',parent.id);
      el.setAttribute('data-extra-idx',idx);
      el.title='Somme Clip — zone additionnelle (× pour retirer cette zone seulement)';
      el.style.left=(er.xPct*100)+'%'; el.style.top=(er.yPct*100)+'%';
      el.style.width=(er.wPct*100)+'%'; el.style.height=(er.hPct*100)+'%';
      ['nw','n','ne','e','se','s','sw','w'].forEach(function(dir){
        var hd=document.createElement('div'); hd.className='handle '+dir;
        hd.addEventListener('mousedown', function(e){ beginEditExtra(el,parent,idx,dir,e); });
        el.appendChild(hd);
      });
      var del=document.createElement('div'); del.className='del'; del.title='Retirer cette zone'; del.textContent='×';
      del.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
      del.addEventListener('click', function(e){
        e.preventDefault(); e.stopPropagation();
        parent.extraRects.splice(idx,1);
        redrawSumExtras(parent);                                                    // re-render → réindexe les data-extra-idx
        lastSumClipId=parent.id;                                                    // cible pour de futurs Shift+drag
        window.chrome.webview.postMessage('clipupdate:'+JSON.stringify(parent));    // C# recalcule la formule
      });
      el.appendChild(del);
      el.addEventListener('mousedown', function(e){
        if(e.target===el){ lastSumClipId=parent.id; beginEditExtra(el,parent,idx,'move',e); }
      });
      pageEl.appendChild(el);
      return el;
    }
    // Retire tous les rectangles « extra » d'un clip Somme du DOM et les redessine depuis parent.extraRects
    // (multi-pages : chaque extra atterrit sur la page de son pageIndex). Garde les indices et le DOM cohérents.
    function redrawSumExtras(parent){
      if(!parent || parent.type!=='sum') return;
      var olds=viewer.querySelectorAll('.cliprect.extra[data-clip-id=""'+parent.id+'""]');
      for(var i=0;i<olds.length;i++){ if(olds[i].parentNode) olds[i].parentNode.removeChild(olds[i]); }
      if(!parent.extraRects) return;
      for(var k=0;k<parent.extraRects.length;k++){
        var er=parent.extraRects[k];
        var pageEl=viewer.querySelector('.page[data-page=""'+er.pageIndex+'""]');
        if(pageEl) drawExtraRect(pageEl, parent, k);
      }
    }
    // Édition d'une zone additionnelle (déplacement / redim). Réutilise l'objet 'edit' partagé avec le
    // rectangle principal — la mise à jour finale (mouseup) lit edit.extraIdx pour cibler parent.extraRects[i].
    function beginEditExtra(el,parent,idx,mode,e){
      if(e.button!==0) return;
      e.preventDefault(); e.stopPropagation();
      var pageEl=el.parentNode;
      edit={ el:el, pageEl:pageEl, clip:parent, extraIdx:idx, mode:mode,
             sx:e.clientX, sy:e.clientY,
             sLeft:el.offsetLeft, sTop:el.offsetTop, sW:el.offsetWidth, sH:el.offsetHeight };
    }
    /* --- Séparateurs internes d'un Table Clip --- */
    function ensureArr(c){ if(!c.colSeparators) c.colSeparators=[]; if(!c.rowSeparators) c.rowSeparators=[]; }
    // Sens ÉCRAN choisi pour ce Table Clip : 'col' = éditer les COLONNES (trait vertical à l'écran),
    // 'row' = les LIGNES (trait horizontal à l'écran). Défaut 'col'. Sert au surlignage du bouton actif.
    function tableMode(c){ return tableEditMode[c.id]||'col'; }
    // Traduit le sens ÉCRAN en orientation CANONIQUE (repère non tourné = celui des séparateurs stockés
    // et de l'OCR), selon la rotation d'affichage de la page du clip. À 90°/270°, vertical-écran ⇄
    // horizontal-canonique : « Colonnes » agit alors sur c.rowSeparators (et inversement). Les fractions
    // restent exactes car pageLocal reconvertit déjà le curseur en repère canonique.
    function canonKind(c,el){
      var intent=tableMode(c);
      var R=(el&&el.parentNode)?pageRotOf(el.parentNode):0;
      var swap=(R===90||R===270);
      if(intent==='col') return swap?'row':'col';
      return swap?'col':'row';
    }
    function buildTableSeparators(el,c){
      ensureArr(c);
      var mode=tableMode(c);        // sens écran (pour le bouton actif)
      var ck=canonKind(c,el);       // orientation canonique correspondante (tient compte de la rotation)
      // Re-render (création / ajustement / bascule de mode) — on retire l'existant (séparateurs + toolbar).
      // Le séparateur fantôme (.tghost) n'est PAS un .tsep → il survit à ce nettoyage (installé une fois par setupTableBody).
      var olds=el.querySelectorAll('.tsep, .ttools');
      for(var i=0;i<olds.length;i++){ if(olds[i].parentNode) olds[i].parentNode.removeChild(olds[i]); }
      // N'affiche QUE les séparateurs de l'orientation canonique couramment choisie (adaptée à la rotation).
      // L'autre jeu reste en mémoire (c.colSeparators / c.rowSeparators) et alimente toujours l'extraction C#.
      var arr = ck==='col' ? c.colSeparators : c.rowSeparators;
      arr.forEach(function(p,idx){ addSepEl(el,c,ck,p,idx); });
      // Mini-toolbar VISIBLE au survol : bascule « Colonnes » / « Lignes » = choisit ce qu'on affiche/édite.
      var tools=document.createElement('div'); tools.className='ttools';
      function tab(kind,label,title){
        var b=document.createElement('button'); b.className='tbtn'+(mode===kind?' active':''); b.type='button';
        b.textContent=label; b.title=title;
        b.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
        b.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation();
          tableEditMode[c.id]=kind; buildTableSeparators(el,c); });
        return b;
      }
      tools.appendChild(tab('col','Colonnes','Afficher / modifier les colonnes (séparateurs verticaux) — cliquez dans le cadre pour en ajouter un'));
      tools.appendChild(tab('row','Lignes','Afficher / modifier les lignes (séparateurs horizontaux) — cliquez dans le cadre pour en ajouter un'));
      el.appendChild(tools);
      positionTableTools(tools, el); // barre TOUJOURS droite et au coin HAUT-GAUCHE VISUEL, même si la page est tournée
    }
    // Contre-rotation + ancrage de la barre de boutons pour qu'elle reste DROITE (lisible) et au coin
    // HAUT-GAUCHE tel qu'AFFICHÉ, quelle que soit la rotation R de la page (le rectangle et les
    // séparateurs, eux, tournent avec le contenu). rotate(-R) annule la rotation de .page ; on ancre le
    // coin bas-gauche de la barre (transform-origin) au coin canonique qui, sous rotation horaire R,
    // atterrit en haut-gauche visuel : R0→HG(0,0), R90→BG(0,h), R180→BD(w,h), R270→HD(w,0).
    function positionTableTools(tools, el){
      var R=(el&&el.parentNode)?pageRotOf(el.parentNode):0;
      tools.style.left=tools.style.right=tools.style.top=tools.style.bottom='';
      tools.style.transformOrigin='left bottom';
      tools.style.transform='rotate('+(-R)+'deg)';
      if(R===90){ tools.style.left='0'; tools.style.bottom='0'; }
      else if(R===180){ tools.style.left='100%'; tools.style.bottom='0'; }
      else if(R===270){ tools.style.left='100%'; tools.style.bottom='100%'; }
      else { tools.style.left='0'; tools.style.bottom='100%'; } // R===0 (défaut)
    }
    // Corps d'un Table Clip : survol → séparateur « fantôme » (du type courant) qui suit le curseur ;
    // clic simple → ajoute le séparateur à cet endroit ; glisser (> seuil) → déplace le rectangle
    // (bascule sur la logique 'move' générique via l'objet 'edit'). Installé UNE fois par rectangle
    // (drawClip), contrairement à buildTableSeparators qui est ré-appelée à chaque ajout/suppr/bascule.
    function setupTableBody(el,c){
      var ghost=document.createElement('div'); ghost.className='tghost'; el.appendChild(ghost);
      function fracAt(clientX,clientY){
        var loc=pageLocal(el.parentNode, clientX, clientY); // écran → repère canonique (gère la rotation)
        return canonKind(c,el)==='col' ? (loc.x-el.offsetLeft)/el.offsetWidth
                                       : (loc.y-el.offsetTop)/el.offsetHeight;
      }
      el.addEventListener('mousemove', function(e){
        if(edit||draw||e.target!==el){ ghost.style.display='none'; return; } // seulement sur le corps, hors drag/tracé
        var m=canonKind(c,el); ghost.className='tghost '+m; // orientation canonique → s'affiche correctement une fois la page tournée
        var f=Math.max(0,Math.min(1,fracAt(e.clientX,e.clientY)));
        if(m==='col'){ ghost.style.left=(f*100)+'%'; ghost.style.top=''; }
        else { ghost.style.top=(f*100)+'%'; ghost.style.left=''; }
        ghost.style.display='block';
      });
      el.addEventListener('mouseleave', function(){ ghost.style.display='none'; });
      el.addEventListener('mousedown', function(e){
        if(e.target!==el||e.button!==0) return;
        e.preventDefault(); e.stopPropagation();
        selectClip(el,c); ghost.style.display='none';
        var sx=e.clientX, sy=e.clientY, moved=false, pageEl=el.parentNode;
        function mm(ev){
          if(moved) return;
          if(Math.abs(ev.clientX-sx)>4||Math.abs(ev.clientY-sy)>4){
            moved=true; // au-delà du seuil = déplacement : arme l'objet 'edit' repris par les handlers globaux
            edit={ el:el, pageEl:pageEl, clip:c, mode:'move', sx:sx, sy:sy,
                   sLeft:el.offsetLeft, sTop:el.offsetTop, sW:el.offsetWidth, sH:el.offsetHeight };
            document.removeEventListener('mousemove',mm); document.removeEventListener('mouseup',mu);
          }
        }
        function mu(ev){
          document.removeEventListener('mousemove',mm); document.removeEventListener('mouseup',mu);
          if(!moved){ addSep(el,c,canonKind(c,el),fracAt(ev.clientX,ev.clientY)); } // clic simple = ajout du séparateur (orientation adaptée à la rotation)
        }
        document.addEventListener('mousemove',mm); document.addEventListener('mouseup',mu);
      });
    }
    function addSep(el,c,kind,frac){
      ensureArr(c);
      var arr = kind==='col'? c.colSeparators : c.rowSeparators;
      if(frac<=0.005||frac>=0.995) return;
      // Pas de doublon trop proche d'un séparateur existant (1 % du rectangle).
      for(var i=0;i<arr.length;i++){ if(Math.abs(arr[i]-frac)<0.01) return; }
      arr.push(frac); arr.sort(function(a,b){return a-b;});
      buildTableSeparators(el,c);
      postTableUpdate(c);
    }
    function delSep(el,c,kind,idx){
      var arr = kind==='col'? c.colSeparators : c.rowSeparators;
      if(idx<0||idx>=arr.length) return;
      arr.splice(idx,1);
      buildTableSeparators(el,c);
      postTableUpdate(c);
    }
    function addSepEl(el,c,kind,frac,idx){
      var s=document.createElement('div'); s.className='tsep '+kind;
      if(kind==='col') s.style.left=(frac*100)+'%'; else s.style.top=(frac*100)+'%';
      // Croix de suppression du séparateur (visible au survol).
      var del=document.createElement('div'); del.className='tdel'; del.title='Supprimer ce séparateur'; del.textContent='×';
      del.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
      del.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); delSep(el,c,kind,idx); });
      s.appendChild(del);
      // Drag pour déplacer (borné entre les voisins).
      s.addEventListener('mousedown', function(e){
        if(e.button!==0||e.target===del) return;
        e.preventDefault(); e.stopPropagation();
        var arr = kind==='col'? c.colSeparators : c.rowSeparators;
        var minF = idx===0 ? 0.01 : arr[idx-1]+0.01;
        var maxF = idx===arr.length-1 ? 0.99 : arr[idx+1]-0.01;
        function onMove(ev){
          // Point souris (écran) → repère canonique de la page, puis fraction interne au rectangle.
          var loc=pageLocal(el.parentNode, ev.clientX, ev.clientY);
          var f = kind==='col'
            ? (loc.x-el.offsetLeft)/el.offsetWidth
            : (loc.y-el.offsetTop)/el.offsetHeight;
          f = Math.max(minF, Math.min(maxF, f));
          if(kind==='col') s.style.left=(f*100)+'%'; else s.style.top=(f*100)+'%';
          arr[idx]=f;
        }
        function onUp(){ document.removeEventListener('mousemove',onMove); document.removeEventListener('mouseup',onUp); postTableUpdate(c); }
        document.addEventListener('mousemove',onMove);
        document.addEventListener('mouseup',onUp);
      });
      el.appendChild(s);
    }
    // Émet un clipupdate « table » (séparateurs modifiés) — sans recalculer la géométrie du rectangle.
    function postTableUpdate(c){ window.chrome.webview.postMessage('clipupdate:'+JSON.stringify(c)); }
    // Reçoit les séparateurs auto-détectés par C# juste après la création d'un Table Clip, et les
    // applique au rectangle correspondant. NE poste PAS de clipupdate (pour ne pas créer de boucle :
    // C# a déjà persisté ces valeurs).
    window.refreshClipSeparators=function(payload){
      if(!payload||!payload.id) return;
      for(var i=0;i<clips.length;i++){
        if(clips[i].id===payload.id){
          clips[i].colSeparators=payload.colSeparators||[];
          clips[i].rowSeparators=payload.rowSeparators||[];
          var el=viewer.querySelector('.cliprect[data-clip-id=""'+payload.id+'""]');
          if(el) buildTableSeparators(el, clips[i]);
          return;
        }
      }
    };
    function drawClipsForPage(pageEl,num){
      for(var i=0;i<clips.length;i++){
        var c=clips[i];
        if(c.pageIndex===num){ drawClip(pageEl,c); }
        // Somme Clip multi-zones : les rectangles ADDITIONNELS peuvent être sur d'autres pages que le principal.
        if(c.type==='sum' && c.extraRects){
          for(var k=0;k<c.extraRects.length;k++){
            if(c.extraRects[k].pageIndex===num) drawExtraRect(pageEl, c, k);
          }
        }
      }
    }
    // Met en évidence un clip (défilement + halo). Réutilisé par window.focusClip (clic cellule, même PDF).
    function flashClip(el){
      if(!el) return;
      try{ el.scrollIntoView({block:'center'}); }catch(_){}
      el.classList.remove('flash'); void el.offsetWidth; el.classList.add('flash');
      setTimeout(function(){ if(el) el.classList.remove('flash'); }, 1600);
    }
    window.focusClip=function(id){
      // Somme Clip multi-zones : TOUS les rectangles liés (principal + zones additionnelles) clignotent,
      // mais le défilement (scrollIntoView) ne cible QUE le rectangle principal — sinon le viewer
      // sauterait d'une page à l'autre. Fallback sur le 1er match s'il n'y a pas de principal (cas
      // dégénéré : page du principal non rendue).
      var els=viewer.querySelectorAll('.cliprect[data-clip-id=""'+id+'""]');
      if(!els.length) return;
      var primary=null;
      for(var i=0;i<els.length;i++){ if(!els[i].classList.contains('extra')){ primary=els[i]; break; } }
      if(!primary) primary=els[0];
      try{ primary.scrollIntoView({block:'center'}); }catch(_){}
      for(var k=0;k<els.length;k++){
        (function(el){
          el.classList.remove('flash'); void el.offsetWidth; el.classList.add('flash');
          setTimeout(function(){ if(el) el.classList.remove('flash'); }, 1600);
        })(els[k]);
      }
      var fc=null; for(var j=0;j<clips.length;j++){if(clips[j].id===id){fc=clips[j];break;}}
      // Sélectionne réellement le clip (pas juste le pied de page) : reviewClip exige selectedClip,
      // sinon les boutons Valider/Refuser sont visibles mais inertes.
      if(fc) selectClip(primary,fc); else showClipFooter(null);
    };
    window.updateClipMeta=function(meta){
      if(!meta||!meta.id) return;
      for(var i=0;i<clips.length;i++){
        if(clips[i].id===meta.id){
          if(meta.createdBy) clips[i].createdBy=meta.createdBy;
          if(meta.createdUtc) clips[i].createdUtc=meta.createdUtc;
          clips[i].reviewStatus=meta.reviewStatus||null;
          clips[i].reviewedBy=meta.reviewedBy||null;
          clips[i].reviewedUtc=meta.reviewedUtc||null;
          // Ne rafraîchit le pied de page que si CE clip est celui sélectionné : sinon on écraserait
          // l'affichage d'un autre clip (les boutons agiraient alors sur autre chose que ce qui est montré).
          if(selectedClip&&selectedClip.id===meta.id) showClipFooter(clips[i]);
          break;
        }
      }
    };
    // Retrait programmatique d'un clip (bouton ruban « Supprime Clip ») : enlève TOUS les rectangles
    // liés (principal + zones additionnelles d'un Somme Clip multi-zones, potentiellement sur d'autres
    // pages) et le sort de la liste, SANS reposter de message (le store add-in est déjà à jour côté C#).
    window.removeClip=function(id){
      if(selectedClip&&selectedClip.id===id) selectClip(null,null); // ni pied de page ni touche Suppr sur un clip retiré
      var els=viewer.querySelectorAll('.cliprect[data-clip-id=""'+id+'""]');
      for(var k=0;k<els.length;k++){ if(els[k].parentNode) els[k].parentNode.removeChild(els[k]); }
      for(var i=clips.length-1;i>=0;i--){ if(clips[i].id===id) clips.splice(i,1); }
      if(lastSumClipId===id) lastSumClipId='';
    };
    // Restaure l'état d'un clip après Ctrl+Z (générique : text / sum / table). Remplace dans clips[],
    // retire du DOM le rectangle principal ET — pour un Somme Clip — tous les extras (Shift+drag),
    // puis redessine selon le payload. drawClip s'occupe des séparateurs internes pour un Table Clip.
    // NE poste PAS de clipupdate (le store côté C# est déjà l'état restauré, on évite la boucle).
    // Sans effet si le viewer n'affiche pas ce PDF ou si la page principale n'est pas (encore) rendue.
    window.restoreClip=function(payload){
      if(!payload||!payload.id) return;
      var id=payload.id;
      // (1) Met à jour clips[] (la source des redraws aux resize/render).
      var found=false;
      for(var i=0;i<clips.length;i++){ if(clips[i].id===id){ clips[i]=payload; found=true; break; } }
      if(!found) clips.push(payload);
      // (2) Retire le rectangle principal et tous les extras du DOM (idempotent : no-op si déjà absents).
      var olds=viewer.querySelectorAll('.cliprect[data-clip-id=""'+id+'""]');
      for(var k=0;k<olds.length;k++){ if(olds[k].parentNode) olds[k].parentNode.removeChild(olds[k]); }
      // (3) Redessine le rectangle principal sur sa page (drawClip gère séparateurs Table en interne).
      var mainPage=viewer.querySelector('.page[data-page=""'+payload.pageIndex+'""]');
      if(mainPage) drawClip(mainPage, payload);
      // (4) Somme Clip : redessine les zones additionnelles (multi-pages).
      if(payload.type==='sum') redrawSumExtras(payload);
    };

    /* --- Recherche plein texte : surlignage des occurrences OCR --- */
    function drawSearchForPage(pageEl,num){
      for(var i=0;i<searchHits.length;i++){
        var h=searchHits[i]; if(h.pageIndex!==num) continue;
        var el=document.createElement('div'); el.className='searchhit'; el.setAttribute('data-sh',i);
        el.style.left=(h.xPct*100)+'%'; el.style.top=(h.yPct*100)+'%';
        el.style.width=(h.wPct*100)+'%'; el.style.height=(h.hPct*100)+'%';
        if(i===searchCur) el.classList.add('current');
        // Bouton « Extraire » : crée un clip à partir de la boîte du résultat de recherche.
        // Somme Clip si la requête est un nombre, Texte Clip sinon.
        var btn=document.createElement('button'); btn.type='button'; btn.className='extract-btn'; btn.textContent='Extraire';
        (function(hit,pg){
          btn.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
          btn.addEventListener('click', function(e){
            e.preventDefault(); e.stopPropagation();
            var clipType=isNumericQuery(searchQuery)?'sum':'text';
            var winch=parseFloat(pg.getAttribute('data-win'));
            var hinch=parseFloat(pg.getAttribute('data-hin'));
            var c={ id:'c'+Date.now().toString(36)+Math.floor(Math.random()*1e6).toString(36),
                    type:clipType, pageIndex:hit.pageIndex, unit:'inch',
                    pageWidthIn:winch, pageHeightIn:hinch,
                    xPct:hit.xPct, yPct:hit.yPct, wPct:hit.wPct, hPct:hit.hPct,
                    xIn:hit.xPct*winch, yIn:hit.yPct*hinch, wIn:hit.wPct*winch, hIn:hit.hPct*hinch };
            clips.push(c);
            drawClip(pg,c);
            if(clipType==='sum') lastSumClipId=c.id;
            window.chrome.webview.postMessage('cliprect:'+JSON.stringify(c));
          });
        })(h,pageEl);
        el.appendChild(btn);
        pageEl.appendChild(el);
      }
    }
    // Vrai si la chaîne est purement un nombre (entier ou décimal, séparateurs de milliers autorisés).
    function isNumericQuery(s){
      if(!s) return false;
      return /^\s*-?\d[\d\s\u00A0]*([.,]\d+)?\s*$/.test(s.trim());
    }
    // Reçoit la liste des résultats (C#) et (re)dessine tous les surlignages sur les pages rendues.
    window.setSearchHits=function(list,query){
      searchHits=Array.isArray(list)?list:[]; searchCur=-1;
      searchQuery=typeof query==='string'?query:'';
      var olds=viewer.querySelectorAll('.searchhit');
      for(var k=0;k<olds.length;k++){ if(olds[k].parentNode) olds[k].parentNode.removeChild(olds[k]); }
      var pages=viewer.querySelectorAll('.page');
      for(var p=0;p<pages.length;p++){ drawSearchForPage(pages[p],parseInt(pages[p].getAttribute('data-page'),10)); }
    };
    // Met en avant le résultat d'index i (défilement + accentuation + pulse).
    window.focusSearchHit=function(i){
      if(i<0||i>=searchHits.length) return;
      var prev=viewer.querySelector('.searchhit.current'); if(prev) prev.classList.remove('current');
      searchCur=i;
      var el=viewer.querySelector('.searchhit[data-sh=""'+i+'""]');
      if(el){ el.classList.add('current');
        try{ el.scrollIntoView({block:'center'}); }catch(_){}
        el.classList.remove('flash'); void el.offsetWidth; el.classList.add('flash');
        setTimeout(function(){ if(el) el.classList.remove('flash'); }, 1300);
      }
    };
    window.clearSearch=function(){ setSearchHits([]); };

    /* --- Édition : déplacement / redimensionnement d'un clip existant --- */
    var edit=null; // {el,pageEl,clip,mode,sx,sy,sLeft,sTop,sW,sH}
    function beginEdit(el,c,mode,e){
      if(e.button!==0) return;
      e.preventDefault(); e.stopPropagation(); // ne pas déclencher un nouveau tracé
      var pageEl=el.parentNode;
      edit={ el:el, pageEl:pageEl, clip:c, mode:mode,
             sx:e.clientX, sy:e.clientY,
             sLeft:el.offsetLeft, sTop:el.offsetTop, sW:el.offsetWidth, sH:el.offsetHeight };
    }
    document.addEventListener('mousemove', function(e){
      if(!edit) return;
      var pw=edit.pageEl.offsetWidth, ph=edit.pageEl.offsetHeight, MIN=6;
      // Le déplacement souris (écran) est reconverti dans le repère canonique de la page (rotation).
      var dv=rotVec(e.clientX-edit.sx, e.clientY-edit.sy, -pageRotOf(edit.pageEl));
      var dx=dv.x, dy=dv.y;
      var left=edit.sLeft, top=edit.sTop, w=edit.sW, h=edit.sH;
      if(edit.mode==='move'){
        left=edit.sLeft+dx;
        top =edit.sTop+dy;
        // Détection de changement de page : si le centre du clip sort de la page courante,
        // on re-parente le clip sur la page sous le curseur.
        var cx=left+w/2, cy=top+h/2;
        if(cx<0||cx>pw||cy<0||cy>ph){
          edit.el.style.pointerEvents='none';
          var hit=document.elementFromPoint(e.clientX,e.clientY);
          edit.el.style.pointerEvents='';
          var np=closestPage(hit);
          if(np && np!==edit.pageEl){
            var oldR=edit.pageEl.getBoundingClientRect();
            var newR=np.getBoundingClientRect();
            var offX=oldR.left-newR.left, offY=oldR.top-newR.top;
            left=left+offX; top=top+offY;
            edit.sx=e.clientX; edit.sy=e.clientY;
            edit.sLeft=left; edit.sTop=top;
            np.appendChild(edit.el);
            edit.pageEl=np;
            pw=np.offsetWidth; ph=np.offsetHeight;
          }
        }
        left=Math.max(0,Math.min(pw-w, left));
        top =Math.max(0,Math.min(ph-h, top));
      } else {
        var l=edit.sLeft, t=edit.sTop, r=edit.sLeft+edit.sW, b=edit.sTop+edit.sH;
        if(edit.mode.indexOf('w')>=0) l=edit.sLeft+dx;
        if(edit.mode.indexOf('e')>=0) r=edit.sLeft+edit.sW+dx;
        if(edit.mode.indexOf('n')>=0) t=edit.sTop+dy;
        if(edit.mode.indexOf('s')>=0) b=edit.sTop+edit.sH+dy;
        l=Math.max(0,Math.min(l,r-MIN)); t=Math.max(0,Math.min(t,b-MIN));
        r=Math.min(pw,Math.max(r,l+MIN)); b=Math.min(ph,Math.max(b,t+MIN));
        left=l; top=t; w=r-l; h=b-t;
      }
      edit.el.style.left=left+'px'; edit.el.style.top=top+'px';
      edit.el.style.width=w+'px';  edit.el.style.height=h+'px';
    });
    document.addEventListener('mouseup', function(e){
      if(!edit) return; var ed=edit; edit=null;
      var pw=ed.pageEl.offsetWidth, ph=ed.pageEl.offsetHeight;
      var winch=parseFloat(ed.pageEl.getAttribute('data-win'));
      var hinch=parseFloat(ed.pageEl.getAttribute('data-hin'));
      var newPage=parseInt(ed.pageEl.getAttribute('data-page'),10);
      var c=ed.clip;
      // Cible de la mise à jour géométrique : le rectangle principal (c) OU une zone additionnelle
      // (c.extraRects[edit.extraIdx]) si l'édition concernait un Shift+drag antérieur.
      var target = (ed.extraIdx!=null && c.extraRects && c.extraRects[ed.extraIdx])
                     ? c.extraRects[ed.extraIdx] : c;
      target.pageIndex=newPage;
      target.pageWidthIn=winch; target.pageHeightIn=hinch;
      target.xPct=ed.el.offsetLeft/pw; target.yPct=ed.el.offsetTop/ph;
      target.wPct=ed.el.offsetWidth/pw; target.hPct=ed.el.offsetHeight/ph;
      target.xIn=target.xPct*winch; target.yIn=target.yPct*hinch;
      target.wIn=target.wPct*winch; target.hIn=target.hPct*hinch;
      applyPct(ed.el,target); // repasse en % → robuste au re-render
      if(c.type==='sum') lastSumClipId=c.id;
      window.chrome.webview.postMessage('clipupdate:'+JSON.stringify(c));
    });
    function closestPage(node){
      while(node && node!==viewer){ if(node.className==='page') return node; node=node.parentNode; }
      return null;
    }
    viewer.addEventListener('mousedown', function(e){
      if(!active || e.button!==0) return;
      var pageEl=closestPage(e.target); if(!pageEl) return;
      e.preventDefault();
      // Shift+drag en mode Somme avec un Somme Clip courant connu → ajout d'une zone à ce clip
      // (multi-zones). Sinon : tracé classique (création d'un nouveau clip).
      var addingToSum=false;
      if(armedType==='sum' && e.shiftKey && lastSumClipId){
        for(var i=0;i<clips.length;i++){ if(clips[i].id===lastSumClipId && clips[i].type==='sum'){ addingToSum=true; break; } }
      }
      var loc=pageLocal(pageEl, e.clientX, e.clientY); // écran → repère canonique (gère la rotation)
      var el=document.createElement('div');
      el.className='cliprect'+(armedType==='sum'?' sum':(armedType==='table'?' table':''))+(addingToSum?' extra':'');
      el.style.left=loc.x+'px'; el.style.top=loc.y+'px';
      el.style.width='0px'; el.style.height='0px';
      pageEl.appendChild(el);
      draw={pageEl:pageEl, x0:loc.x, y0:loc.y, el:el, addingToSum:addingToSum};
    });
    document.addEventListener('mousemove', function(e){
      if(!draw) return;
      var loc=pageLocal(draw.pageEl, e.clientX, e.clientY); // écran → repère canonique (gère la rotation)
      var x=Math.max(0,Math.min(loc.pw, loc.x));
      var y=Math.max(0,Math.min(loc.ph, loc.y));
      draw.el.style.left=Math.min(x,draw.x0)+'px'; draw.el.style.top=Math.min(y,draw.y0)+'px';
      draw.el.style.width=Math.abs(x-draw.x0)+'px'; draw.el.style.height=Math.abs(y-draw.y0)+'px';
    });
    document.addEventListener('mouseup', function(e){
      if(!draw) return; var d=draw; draw=null;
      var pw=d.pageEl.offsetWidth, ph=d.pageEl.offsetHeight;
      var left=parseFloat(d.el.style.left), top=parseFloat(d.el.style.top);
      var w=parseFloat(d.el.style.width), h=parseFloat(d.el.style.height);
      if(w<3||h<3){ d.el.parentNode.removeChild(d.el); return; } // simple clic : pas un rectangle
      var num=parseInt(d.pageEl.getAttribute('data-page'),10);
      var winch=parseFloat(d.pageEl.getAttribute('data-win'));
      var hinch=parseFloat(d.pageEl.getAttribute('data-hin'));
      var xPct=left/pw, yPct=top/ph, wPct=w/pw, hPct=h/ph;

      // Cas 1 : Shift+drag → ajout d'une zone à un Somme Clip existant (multi-zones, multi-pages).
      if(d.addingToSum){
        var parent=null;
        for(var i=0;i<clips.length;i++){ if(clips[i].id===lastSumClipId && clips[i].type==='sum'){ parent=clips[i]; break; } }
        d.el.parentNode.removeChild(d.el);                         // tracé temporaire enlevé
        if(!parent){ return; }                                     // sécurité : id obsolète, on annule
        if(!parent.extraRects) parent.extraRects=[];
        parent.extraRects.push({ pageIndex:num, pageWidthIn:winch, pageHeightIn:hinch,
                                 xPct:xPct, yPct:yPct, wPct:wPct, hPct:hPct,
                                 xIn:xPct*winch, yIn:yPct*hinch, wIn:wPct*winch, hIn:hPct*hinch });
        redrawSumExtras(parent);                                   // dessine la nouvelle zone (et garde les indices propres)
        window.chrome.webview.postMessage('clipupdate:'+JSON.stringify(parent)); // C# ré-extrait + réécrit la formule
        return;
      }

      // Cas 2 : tracé classique → nouveau clip (text / sum / table).
      var c={ id:'c'+Date.now().toString(36)+Math.floor(Math.random()*1e6).toString(36),
              type:(armedType||'text'), pageIndex:num, unit:'inch',
              pageWidthIn:winch, pageHeightIn:hinch,
              xPct:xPct, yPct:yPct, wPct:wPct, hPct:hPct,
              xIn:xPct*winch, yIn:yPct*hinch, wIn:wPct*winch, hIn:hPct*hinch };
      d.el.parentNode.removeChild(d.el);    // retire le tracé temporaire…
      clips.push(c);
      drawClip(d.pageEl,c);                 // …remplacé par un rectangle interactif (déplaçable/redimensionnable)
      if(c.type==='sum') lastSumClipId=c.id; // cible des futurs Shift+drag
      window.chrome.webview.postMessage('cliprect:'+JSON.stringify(c));
    });

    /* --- Rotation par page (redressement PERMANENT, aide au clip) ---
       Le canvas est rendu DIRECTEMENT redressé via getViewport({rotation:R}) de PDF.js (rendu NATIF, plus
       de transform CSS). Le repère affiché DEVIENT le repère de travail : les clips/séparateurs/surlignages
       se dessinent en fractions de la page redressée, et l'OCR est lui aussi redressé côté C# (GetOcr pivote
       les polygones) → détection/extraction correctes SANS aucune reconversion. data-rot reste 0 → pageLocal /
       canonKind / rotVec sont l'identité. La rotation est persistée (message cliprot) et rechargée (fichier rot). */
    var pageRotation={}; // { numPage : 0|90|180|270 } — chargé depuis le fichier rot, persisté via cliprot
    function pageRotOf(pageEl){ return (((parseInt(pageEl.getAttribute('data-rot'),10)||0)%360)+360)%360; }
    function rotVec(x,y,deg){ var a=deg*Math.PI/180,co=Math.cos(a),si=Math.sin(a); return {x:x*co-y*si,y:x*si+y*co}; }
    // Point écran → coordonnées CANONIQUES (px) dans la page non tournée. Le centre est invariant par
    // rotation : on ramène le point au centre, on tourne de -R, puis on repasse en repère coin haut-gauche.
    function pageLocal(pageEl,clientX,clientY){
      var R=pageRotOf(pageEl);
      var b=pageEl.getBoundingClientRect();
      var v=rotVec(clientX-(b.left+b.width/2), clientY-(b.top+b.height/2), -R);
      var Wc=pageEl.offsetWidth, Hc=pageEl.offsetHeight;
      return {x:v.x+Wc/2, y:v.y+Hc/2, pw:Wc, ph:Hc};
    }
    function buildRotControl(num){
      var box=document.createElement('div'); box.className='rotctl';
      function mk(glyph,title,delta){
        var b=document.createElement('button'); b.type='button'; b.className='rotbtn'; b.title=title; b.textContent=glyph;
        b.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); });
        b.addEventListener('click', function(e){ e.preventDefault(); e.stopPropagation(); rotatePage(num,delta); });
        return b;
      }
      box.appendChild(mk('↺','Pivoter à gauche',-90));
      box.appendChild(mk('↻','Pivoter à droite',90));
      return box;
    }
    // --- Migration des clips au changement de rotation ---
    // Fait pivoter un rectangle {xPct,yPct,wPct,hPct}(+dims pouces) de d° HORAIRE dans le carré unité,
    // cohérent avec OrientOcr : (u,v)→ 90:(1-v,u) 180:(1-u,1-v) 270:(v,1-u). Le rect reste aligné aux axes.
    function rotRect(o,d){
      var x=o.xPct,y=o.yPct,w=o.wPct,h=o.hPct;
      if(d===90){ o.xPct=1-y-h; o.yPct=x; o.wPct=h; o.hPct=w; }
      else if(d===180){ o.xPct=1-x-w; o.yPct=1-y-h; }
      else if(d===270){ o.xPct=y; o.yPct=1-x-w; o.wPct=h; o.hPct=w; }
      if(d===90||d===270){ var t=o.pageWidthIn; o.pageWidthIn=o.pageHeightIn; o.pageHeightIn=t; } // dims affichées permutées
      o.xIn=o.xPct*o.pageWidthIn; o.yIn=o.yPct*o.pageHeightIn; o.wIn=o.wPct*o.pageWidthIn; o.hIn=o.hPct*o.pageHeightIn;
    }
    // Fait pivoter les séparateurs internes (Table Clip) de d° : un trait vertical devient horizontal à
    // 90/270 (échange col↔row + inversion de fraction), simple inversion à 180.
    function rotSeps(c,d){
      var cols=c.colSeparators||[], rows=c.rowSeparators||[], nc, nr;
      if(d===90){ nc=rows.map(function(f){return 1-f;}); nr=cols.slice(); }
      else if(d===180){ nc=cols.map(function(f){return 1-f;}); nr=rows.map(function(f){return 1-f;}); }
      else { nc=rows.slice(); nr=cols.map(function(f){return 1-f;}); } // 270
      nc.sort(function(a,b){return a-b;}); nr.sort(function(a,b){return a-b;});
      c.colSeparators=nc; c.rowSeparators=nr;
    }
    // Migre en place tous les clips ayant une partie sur la page num (rectangle principal et/ou zones
    // additionnelles Somme). Renvoie la liste des clips touchés (à re-persister + ré-extraire côté C#).
    function migrateClipsForRotation(num,d){
      var touched=[];
      if(d===0) return touched;
      for(var i=0;i<clips.length;i++){
        var c=clips[i], hit=false;
        if(c.pageIndex===num){ rotRect(c,d); if(c.type==='table') rotSeps(c,d); hit=true; }
        if(c.extraRects){ for(var k=0;k<c.extraRects.length;k++){ if(c.extraRects[k].pageIndex===num){ rotRect(c.extraRects[k],d); hit=true; } } }
        if(hit) touched.push(c);
      }
      return touched;
    }
    function rotatePage(num,delta){
      var d=(((delta%360)+360)%360);
      pageRotation[num]=((((pageRotation[num]||0)+delta)%360)+360)%360;
      try{ window.chrome.webview.postMessage('cliprot:'+num+':'+pageRotation[num]); }catch(_){} // persiste le redressement (permanent) — AVANT les clipupdate (OCR orienté à la ré-extraction)
      var touched=migrateClipsForRotation(num,d); // pivote les clips existants dans le nouveau repère
      for(var s=0;s<searchHits.length;s++){ if(searchHits[s].pageIndex===num) rotRect(searchHits[s],d); } // …et les résultats de recherche de la page
      if(!pdfDoc) return;
      var old=viewer.querySelector('.pageframe[data-page=""'+num+'""]');
      var sc=viewer.scrollTop;
      if(old&&old.parentNode) old.parentNode.removeChild(old);
      renderPage(num).then(function(){
        viewer.scrollTop=sc;                                   // conserve au mieux la position de lecture
        for(var i=0;i<touched.length;i++){                     // persiste + ré-extrait + réécrit chaque clip migré (OnClipUpdate)
          try{ window.chrome.webview.postMessage('clipupdate:'+JSON.stringify(touched[i])); }catch(_){}
        }
      });
    }
    function renderPage(num){
      var gen=renderGen;
      return pdfDoc.getPage(num).then(function(page){
        if(gen!==renderGen) return;                           // rendu dépassé (zoom, resize) : le viewer a été vidé
        var dpr=window.devicePixelRatio||1;
        var R=(((pageRotation[num]||0)%360)+360)%360;
        // Repère de RÉFÉRENCE = page telle qu'affichée PAR DÉFAUT, rotation INTRINSÈQUE /Rotate du PDF
        // APPLIQUÉE (getViewport sans 'rotation' ⇒ page.rotate) : c'est le repère d'Acrobat ET celui de
        // l'OCR Azure (Document Intelligence rastérise la page /Rotate appliqué). R (redressement
        // utilisateur, persisté) est RELATIF à ce repère et s'AJOUTE à /Rotate au rendu — passer
        // rotation:R écraserait /Rotate et désalignerait clips et OCR sur tout PDF dont /Rotate ≠ 0.
        var base=page.getViewport({scale:1});                 // dims PAR DÉFAUT (/Rotate appliqué)
        var total=((((page.rotate||0)+R)%360)+360)%360;       // rotation TOTALE de rendu (/Rotate + R)
        var avail=Math.max(120, viewer.clientWidth-32);
        var dispW=(R===90||R===270)?base.height:base.width;   // largeur AFFICHÉE (redressée)
        var scale=Math.min(2.2, avail/dispW)*userZoom;
        var vp=page.getViewport({scale:scale*dpr,rotation:total}); // viewport REDRESSÉ (dims déjà permutées à 90/270)
        var cw=vp.width/dpr, ch=vp.height/dpr;                // dims AFFICHÉES (CSS px)
        var frame=document.createElement('div'); frame.className='pageframe';
        frame.setAttribute('data-page',num);
        frame.style.width=cw+'px'; frame.style.height=ch+'px';
        var wrap=document.createElement('div'); wrap.className='page';
        wrap.style.width=cw+'px'; wrap.style.height=ch+'px';
        wrap.style.transform='translate(-50%,-50%)';          // centré dans le cadre, PAS de rotation CSS (canvas déjà redressé)
        // Repère page (1 pt PDF = 1/72 pouce), commun au repère OCR redressé : dims AFFICHÉES (permutées à 90/270).
        wrap.setAttribute('data-page',num);
        wrap.setAttribute('data-win',(((R===90||R===270)?base.height:base.width)/72));
        wrap.setAttribute('data-hin',(((R===90||R===270)?base.width:base.height)/72));
        wrap.setAttribute('data-rot',0);                      // 0 : le canvas est déjà droit → pageLocal/canonKind = identité
        var canvas=document.createElement('canvas');
        canvas.width=Math.floor(vp.width); canvas.height=Math.floor(vp.height);
        wrap.appendChild(canvas);
        frame.appendChild(wrap);
        frame.appendChild(buildRotControl(num));
        // Insertion À LA BONNE POSITION (ordre des pages) : avant le 1er cadre de numéro supérieur.
        var next=null, frames=viewer.querySelectorAll('.pageframe');
        for(var i=0;i<frames.length;i++){ if(parseInt(frames[i].getAttribute('data-page'),10)>num){ next=frames[i]; break; } }
        viewer.insertBefore(frame, next);
        drawClipsForPage(wrap,num);         // redessine les clips de cette page
        drawSearchForPage(wrap,num);        // …et les surlignages de recherche
        return page.render({canvasContext:canvas.getContext('2d'),viewport:vp}).promise;
      });
    }
    /* --- Zoom (Ctrl+molette) --- */
    var zoomMin=0.5, zoomMax=4, zoomStep=0.15;
    var zoomBadge=document.createElement('div');
    zoomBadge.style.cssText='position:fixed;top:8px;right:8px;padding:3px 10px;border-radius:6px;'+
      'background:rgba(0,0,0,0.65);color:#fff;font:600 12px Segoe UI,sans-serif;z-index:50;'+
      'pointer-events:none;opacity:0;transition:opacity .25s;';
    document.body.appendChild(zoomBadge);
    var zoomBadgeTimer=0;
    function showZoomBadge(){
      zoomBadge.textContent=Math.round(userZoom*100)+'%';
      zoomBadge.style.opacity='1';
      clearTimeout(zoomBadgeTimer);
      zoomBadgeTimer=setTimeout(function(){ zoomBadge.style.opacity='0'; },1200);
    }
    var zoomScrollPct=null; // position de lecture d'avant le zoom, rétablie quand toutes les pages sont redessinées
    function applyZoom(newZ){
      newZ=Math.max(zoomMin,Math.min(zoomMax,newZ));
      if(Math.abs(newZ-userZoom)<0.001) return;
      if(zoomScrollPct===null) zoomScrollPct=viewer.scrollHeight>0?viewer.scrollTop/viewer.scrollHeight:0; // pas de rendu zoomé en cours
      userZoom=newZ;
      showZoomBadge();
      renderAll();
    }
    viewer.addEventListener('wheel', function(e){
      if(!e.ctrlKey) return;
      e.preventDefault();
      var d=e.deltaY>0?-zoomStep:zoomStep;
      applyZoom(userZoom+d);
    }, {passive:false});
    document.addEventListener('keydown', function(e){
      if(e.ctrlKey && (e.key==='0' || e.key==='à')){ e.preventDefault(); applyZoom(1); }
      if(e.ctrlKey && (e.key==='+' || e.key==='=')){ e.preventDefault(); applyZoom(userZoom+zoomStep); }
      if(e.ctrlKey && e.key==='-'){ e.preventDefault(); applyZoom(userZoom-zoomStep); }
    });
    window.resetZoom=function(){ applyZoom(1); };

    var renderGen=0; // génération du rendu : chaque renderAll en ouvre une, les chaînes plus anciennes s'arrêtent
    function renderAll(){
      if(!pdfDoc) return; clearViewer();
      var gen=++renderGen, seq=Promise.resolve();
      for(var i=1;i<=pdfDoc.numPages;i++){ (function(p){ seq=seq.then(function(){return gen===renderGen&&renderPage(p);}); })(i); }
      // Signale la fin du rendu (sert au lancement de la recherche pré-remplie côté add-in). Une fois
      // toutes les pages dessinées, on flashe le clip demandé via focusId (arrivée depuis la cellule
      // liée) — différé ici car un Somme Clip multi-zones peut couvrir plusieurs pages : on attend que
      // toutes ses zones soient au DOM pour qu'elles clignotent ENSEMBLE.
      seq.then(function(){
        if(gen!==renderGen) return;
        if(zoomScrollPct!==null){ viewer.scrollTop=zoomScrollPct*viewer.scrollHeight; zoomScrollPct=null; }
        try{ window.chrome.webview.postMessage('rendered'); }catch(_){}
        if(focusId){ var id=focusId; focusId=null; window.focusClip(id); }
      });
    }
    function load(){
      if(!file||!window.pdfjsLib){ showMsg('Visionneuse indisponible.'); return; }
      var pClips = clipsFile
        ? fetch('./'+clipsFile).then(function(r){return r.ok?r.json():[];}).catch(function(){return [];})
        : Promise.resolve([]);
      var pRot = rotFile
        ? fetch('./'+rotFile).then(function(r){return r.ok?r.json():{};}).catch(function(){return {};})
        : Promise.resolve({});
      Promise.all([pdfjsLib.getDocument('./'+file).promise, pClips, pRot]).then(function(res){
        pdfDoc=res[0]; clips=Array.isArray(res[1])?res[1]:[];
        // Rotations d'affichage PERMANENTES persistées ({ numPage : deg }) → chargées avant le rendu.
        var rot=res[2]||{};
        for(var k in rot){ if(rot.hasOwnProperty(k)){ pageRotation[parseInt(k,10)]=(((parseInt(rot[k],10)||0)%360)+360)%360; } }
        // À la réouverture : on cible le dernier Somme Clip persisté pour les Shift+drag immédiats.
        for(var i=clips.length-1;i>=0;i--){ if(clips[i].type==='sum'){ lastSumClipId=clips[i].id; break; } }
        renderAll();
      }).catch(function(e){ showMsg('Impossible d\'afficher ce PDF.'); });
    }
    var rt; window.addEventListener('resize', function(){ clearTimeout(rt); rt=setTimeout(renderAll,200); });
    load();
    if(clipMode==='text'||clipMode==='sum'||clipMode==='table') armClip(clipMode); // bouton ruban : mode actif dès l'ouverture du viewer
  </script>
</body></html>";
            // Each token is matched with its closing percent sign included. That is why %RGB% does
            // not hit inside %CLIP_RGB% and %CLIP_RGB% does not hit inside %CLIP_RGB_SUM%, so the
            // order of these calls does not change the result. Every occurrence of each token is
            // replaced, including those in the keyframes and on the handles. The three _clipRgb
            // fields must be bare "R,G,B" triples like the accent, because the page appends its
            // own alpha after them. The images are inlined as data URIs, so the buttons show their
            // icons without any extra file being served.
            return html.Replace("%RGB%", accent)
                       .Replace("%CLIP_RGB%", _clipRgb)          // bleu bouton « Texte Clip »
                       .Replace("%CLIP_RGB_SUM%", _clipRgbSum)   // rouge bouton « Somme Clip »
                       .Replace("%CLIP_RGB_TABLE%", _clipRgbTable)
                       .Replace("%IMG_TEXT%", ToDataUri(FenlaLor.Properties.Resources.text_clip_32px))
                       .Replace("%IMG_SUM%", ToDataUri(FenlaLor.Properties.Resources.sum_clip_32px))
                       .Replace("%IMG_TABLE%", ToDataUri(FenlaLor.Properties.Resources.table_clip_32px));
        }
    }
}
