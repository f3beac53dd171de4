/*
 * Holds the state behind the linked-files window. This is a flat list of every PDF stored in the
 * active workbook, a folder tree built from the manifest, and the subset shown for the current
 * folder and name filter. Each operation that changes storage writes through PdfEmbedService,
 * saves the manifest where it changed, and ends by calling Charger. Charger rereads everything,
 * rebuilds the tree and reapplies the folder and filter through Rafraichir. Charger must run once
 * before the lists mean anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Fonctions.Pdf.Ocr;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Modèle de la fenêtre « Fichiers liés » : l'arbre des dossiers et les PDF du classeur actif
    /// (PdfEmbedService), l'import (texte natif, sinon OCR du serveur), les déplacements et
    /// suppressions.
    /// </summary>
    public sealed class FichiersLiesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Single storage service; every read and write of the workbook's PDFs, extracted text and
        /// manifest goes through it.
        /// </summary>
        private readonly PdfEmbedService _service = new PdfEmbedService();
        /// <summary>
        /// Full list from the last Charger, sorted by name; Fichiers is always refilled from it.
        /// </summary>
        private List<FichierLie> _tous = new List<FichierLie>();
        private Dossier _dossierCourant;
        /// <summary>
        /// Trimmed filter text; empty means no name filter.
        /// </summary>
        private string _filtre = string.Empty;
        private FichierLie _fichierSelectionne;

        public ObservableCollection<Dossier> Dossiers { get; } = new ObservableCollection<Dossier>();
        public ObservableCollection<FichierLie> Fichiers { get; } = new ObservableCollection<FichierLie>();

        public FichierLie FichierSelectionne
        {
            get => _fichierSelectionne;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { _fichierSelectionne = value; OnChanged(nameof(FichierSelectionne)); }
        }

        /// <summary>Dossier dont les fichiers sont listés (la racine liste tout).</summary>
        public Dossier DossierCourant => _dossierCourant;

        /// <summary>Relit la bibliothèque du classeur et reconstruit l'arbre ; le dossier courant est conservé s'il existe encore.</summary>
        public void Charger()
        {
            // The current path is captured before the rebuild because the Dossier objects are
            // recreated below; no current folder maps to the root.
            string courant = _dossierCourant?.Chemin ?? string.Empty;
            var manifest = _service.GetManifest();
            // A null FolderPath is stored as empty, which is the root and matches no manifest
            // folder.
            _tous = _service.ListPdfs().Select(p => new FichierLie
            {
                Id = p.Id,
                Nom = p.FileName,
                FolderPath = p.FolderPath ?? string.Empty,
                DateModif = p.AddedUtc.ToLocalTime(),
                PoidsOctets = p.SizeBytes,
                EstLie = true,
                ExtraitOcr = p.HasExtraction,
                OcrSource = p.OcrSource,
                CheminAffiche = p.HierarchyDisplay,
            }).OrderBy(f => f.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();

            // The root counts every file, while each folder below counts only the files assigned
            // directly to it, not those in its subfolders.
            var racine = new Dossier { Nom = Tr.Get("Dlg.FichiersLies.allSources"), EstRacine = true, NbFichiers = _tous.Count, IsExpanded = true };
            var parChemin = new Dictionary<string, Dossier>(StringComparer.Ordinal) { [string.Empty] = racine };
            // Ordinal sorting puts a path before every path it prefixes, so a parent is normally
            // in parChemin before its children; a folder whose parent is not found is attached to
            // the root. Example with separator s: "Clients" gives i = -1, an empty parent and the
            // name "Clients", then "Clients" s "Nord" gets parent "Clients" and the name "Nord".
            foreach (string chemin in manifest.Folders.OrderBy(f => f, StringComparer.Ordinal))
            {
                int i = chemin.LastIndexOf(FichiersLiesManifest.Separator);
                string parent = i < 0 ? string.Empty : chemin.Substring(0, i);
                var d = new Dossier { Nom = chemin.Substring(i + 1), Chemin = chemin, NbFichiers = _tous.Count(f => f.FolderPath == chemin) };
                (parChemin.TryGetValue(parent, out var p) ? p : racine).SousDossiers.Add(d);
                parChemin[chemin] = d;
            }
            Dossiers.Clear();
            Dossiers.Add(racine);
            // Reselects the folder with the same path, or the root if it no longer exists; this
            // also refills Fichiers.
            SelectionnerDossier(parChemin.TryGetValue(courant, out var c) ? c : racine);
        }

        public void SelectionnerDossier(Dossier d)
        {
            _dossierCourant = d;
            // Only the new node's flag is set here.
            d.IsSelected = true;
            Rafraichir();
        }

        public void Filtrer(string texte)
        {
            _filtre = texte?.Trim() ?? string.Empty;
            Rafraichir();
        }

        private void Rafraichir()
        {
            Fichiers.Clear();
            // A folder lists only files assigned directly to it, and the root, or no folder, lists
            // all files. The filter is a case-insensitive substring of the name; for example,
            // "fac" matches "Facture_12.pdf".
            foreach (var f in _tous.Where(f => (_dossierCourant == null || _dossierCourant.EstRacine || f.FolderPath == _dossierCourant.Chemin)
                                            && (_filtre.Length == 0 || f.Nom.IndexOf(_filtre, StringComparison.CurrentCultureIgnoreCase) >= 0)))
                Fichiers.Add(f);
            // A selected file that the new folder or filter hides is deselected, so the selection
            // does not point at a file that is no longer listed.
            if (FichierSelectionne != null && !Fichiers.Contains(FichierSelectionne)) FichierSelectionne = null;
            OnChanged(nameof(Fichiers));
        }

        /// <summary>Embarque les fichiers dans le dossier courant, puis extrait leur texte (natif, sinon OCR du serveur).</summary>
        public async Task<ImportResult> ImporterFichiersAsync(string[] fichiers, IProgress<ImportProgress> progress, CancellationToken ct)
        {
            var result = new ImportResult();
            var erreurs = new List<string>();
            // Files go into the current folder; at the root no assignment is written.
            string dossier = _dossierCourant == null || _dossierCourant.EstRacine ? string.Empty : _dossierCourant.Chemin;
            for (int i = 0; i < fichiers.Length; i++)
            {
                // Cancellation is checked only between files, so a file that is already being
                // embedded or analysed finishes. When this throws, the Charger call below is
                // skipped.
                ct.ThrowIfCancellationRequested();
                string nom = Path.GetFileName(fichiers[i]);
                // Done is the number of files handled before this one, so the bar reaches Total
                // only with the final report after the loop.
                progress?.Report(new ImportProgress { Phase = OcrPhase.Embedding, FileName = nom, Done = i, Total = fichiers.Length });
                EmbeddedPdfInfo info;
                byte[] bytes;
                try
                {
                    info = _service.EmbedPdf(fichiers[i]);
                    bytes = _service.GetPdfBytes(info.Id);
                    // The manifest is read and saved for each file, so each assignment is stored
                    // even if a later file fails.
                    if (dossier.Length > 0)
                    {
                        var manifest = _service.GetManifest();
                        manifest.Assign(info.Id, dossier);
                        _service.SaveManifest(manifest);
                    }
                    // Ok counts embedded files, and text extraction is counted separately in OcrOk
                    // or OcrFailed, so one file can count in both Ok and OcrFailed.
                    result.Ok++;
                }
                catch (Exception ex)
                {
                    Logger.Error("Import PDF : " + nom, ex);
                    erreurs.Add(nom + " : " + ex.Message);
                    // A file that failed to embed has no id, so no text extraction is tried for
                    // it.
                    continue;
                }

                // Native text is tried first, and the server is called only when that fails.
                if (NativeTextExtractor.TryExtract(bytes, out OcrDocument natif))
                {
                    _service.SaveOcr(info.Id, natif, "native");
                    result.OcrOk++;
                    continue;
                }
                progress?.Report(new ImportProgress { Phase = OcrPhase.Ocr, FileName = nom, Done = i, Total = fichiers.Length });
                // ConfigureAwait(true) resumes on the caller's context, so the next file and
                // Charger, which refills the bound collections, run on the caller's thread.
                string erreur = await OcrServeurAsync(info.Id, bytes).ConfigureAwait(true);
                if (erreur == null) result.OcrOk++;
                else { result.OcrFailed++; erreurs.Add(nom + " : " + erreur); }
            }
            // Final report with Done equal to Total fills the bar.
            progress?.Report(new ImportProgress { Phase = OcrPhase.Ocr, Done = fichiers.Length, Total = fichiers.Length });
            result.Errors = string.Join(Environment.NewLine, erreurs);
            // Reload so the new files and their text flags appear.
            Charger();
            return result;
        }

        /// <summary>Refait l'OCR d'un fichier par le serveur.</summary>
        public async Task<ImportResult> ReanalyserAzureAsync(FichierLie f, IProgress<ImportProgress> progress, CancellationToken ct)
        {
            var result = new ImportResult();
            progress?.Report(new ImportProgress { Phase = OcrPhase.Ocr, FileName = f.Nom, Done = 0, Total = 1 });
            // The stored bytes are sent again, and a successful result is saved under the same id.
            string erreur = await OcrServeurAsync(f.Id, _service.GetPdfBytes(f.Id)).ConfigureAwait(true);
            if (erreur == null) result.OcrOk = 1;
            else { result.OcrFailed = 1; result.Errors = f.Nom + " : " + erreur; }
            Charger();
            return result;
        }

        /// <summary>OCR du serveur avec le jeton de session ; renvoie le message d'erreur, ou null si l'OCR est enregistré.</summary>
        private async Task<string> OcrServeurAsync(string pdfId, byte[] bytes)
        {
            // SessionState.Current may be null; the ?. passes a null token instead of throwing
            // here.
            OcrResult r = await DocumentIntelligenceClient.AnalyzeAsync(bytes, pdfId, SessionState.Current?.Token).ConfigureAwait(true);
            // A success without a document counts as a failure; the message prefers ErrorMessage
            // and falls back to ErrorCode.
            if (!r.Success || r.Document == null) return r.ErrorMessage ?? r.ErrorCode;
            _service.SaveOcr(pdfId, r.Document, "azure");
            return null;
        }

        /// <summary>Nouveau dossier dans le dossier courant.</summary>
        public void CreerDossier()
        {
            var manifest = _service.GetManifest();
            // The trailing separator is added here, so at the root the path is the bare name.
            string parent = _dossierCourant == null || _dossierCourant.EstRacine ? string.Empty : _dossierCourant.Chemin + FichiersLiesManifest.Separator;
            string nom = Tr.Get("Dlg.FichiersLies.newFolderName");
            string chemin = parent + nom;
            // Searches for a free name: first N, then N (2), N (3) and so on, until FolderExists
            // returns false.
            for (int n = 2; manifest.FolderExists(chemin); n++) chemin = parent + nom + " (" + n + ")";
            manifest.AddFolder(chemin);
            _service.SaveManifest(manifest);
            Charger();
        }

        /// <summary>Faux si un dossier frère porte déjà ce nom (le dossier lui-même, en d'autres casses, ne compte pas).</summary>
        public bool RenommerDossier(Dossier d, string nouveauNom)
        {
            var manifest = _service.GetManifest();
            int i = d.Chemin.LastIndexOf(FichiersLiesManifest.Separator);
            // Builds the sibling path the new name would take for the check below; the parent part
            // keeps its trailing separator, and a separator typed in the name is read as a space.
            string cible = (i < 0 ? string.Empty : d.Chemin.Substring(0, i + 1)) + nouveauNom.Replace(FichiersLiesManifest.Separator, ' ').Trim();
            // The comparison with the folder's own path ignores case, so a case-only rename such
            // as "clients" to "Clients" is allowed even if FolderExists matches it.
            if (!string.Equals(cible, d.Chemin, StringComparison.OrdinalIgnoreCase) && manifest.FolderExists(cible)) return false;
            string nouveau = manifest.RenameFolder(d.Chemin, nouveauNom);
            _service.SaveManifest(manifest);
            // Writing the new path onto the current node lets Charger, which reads
            // _dossierCourant.Chemin, reselect the renamed folder instead of falling back to the
            // root.
            if (_dossierCourant == d) d.Chemin = nouveau;
            Charger();
            return true;
        }

        public void SupprimerDossier(Dossier d)
        {
            var manifest = _service.GetManifest();
            manifest.RemoveFolder(d.Chemin);
            _service.SaveManifest(manifest);
            // Clearing the current folder makes Charger reopen the root.
            if (_dossierCourant == d) _dossierCourant = null;
            Charger();
        }

        /// <summary>Chemins de dossier proposés pour un déplacement ("" = racine en tête).</summary>
        public List<string> ListerDossiersPourDeplacement()
            => new[] { string.Empty }.Concat(_service.GetManifest().Folders.OrderBy(f => f, StringComparer.Ordinal)).ToList();

        public void DeplacerFichier(FichierLie f, string dossier) => DeplacerFichiers(new List<FichierLie> { f }, dossier);

        /// <summary>
        /// One manifest read and one save for the whole batch; an empty dossier moves the files to
        /// the root.
        /// </summary>
        public void DeplacerFichiers(List<FichierLie> fichiers, string dossier)
        {
            var manifest = _service.GetManifest();
            foreach (var f in fichiers) manifest.Assign(f.Id, dossier);
            _service.SaveManifest(manifest);
            Charger();
        }

        public void SupprimerFichier(FichierLie f) => SupprimerFichiers(new List<FichierLie> { f });

        public void SupprimerFichiers(List<FichierLie> fichiers)
        {
            // Each deletion goes straight to storage, followed by a single reload.
            foreach (var f in fichiers) _service.DeletePdf(f.Id);
            Charger();
        }

        /// <summary>Copie le PDF dans un fichier temporaire pour l'ouvrir ; null s'il n'existe plus.</summary>
        public string ExtraireVersFichierTemporaire(FichierLie f)
        {
            byte[] bytes = _service.GetPdfBytes(f.Id);
            if (bytes == null) return null;
            // A subfolder per id keeps two files with the same name apart; WriteAllBytes
            // overwrites a copy left there earlier.
            string dir = Path.Combine(Path.GetTempPath(), "FenlaLor", f.Id);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, f.Nom);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
