using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Fonctions.MainTools;
using FenlaLor.Fonctions.Tva;
using FenlaLor.Interfaces;
using FenlaLor.Services;
using Office = Microsoft.Office.Core;

namespace FenlaLor
{
    /// <summary>
    /// Ruban de l'add-in (Ribbon.xml embarqué). Libellés par Tr ("Ribbon.{id}"), images des
    /// ressources nommées dans l'attribut tag, actions aiguillées par l'id du contrôle.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : Office.IRibbonExtensibility
    {
        private static Office.IRibbonUI ribbon;

        public string GetCustomUI(string ribbonID)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenlaLor.Ribbon.xml"))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        /// <summary>Redessine le ruban (langue, session).</summary>
        public static void RefreshRibbon()
        {
            ribbon?.Invalidate();
        }

        public string GetLabel(Office.IRibbonControl control)
        {
            return Tr.Get("Ribbon." + control.Id);
        }

        public Bitmap GetImage(Office.IRibbonControl control)
        {
            // tag = nom de la propriété de Properties.Resources.
            if (string.IsNullOrEmpty(control.Tag)) return null;
            return typeof(Properties.Resources).GetProperty(control.Tag, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as Bitmap;
        }

        // Bibliothèque des PDF liés au classeur. Fenêtre WPF : créée dans sa propre méthode pour
        // qu'OnAction se compile sans charger WPF.
        private static void ShowFichiersLies() => new FichiersLiesWindow().ShowDialog();

        // Récap TVA : fenêtre WPF (choix des PDF, extraction, feuille « Récap TVA »), créée ici pour
        // la même raison ; une seule à la fois. Son issue est rapportée une fois fermée.
        private static void ShowTvaRecap()
        {
            if (TvaRecapWindow.IsRunning)
            {
                using (var info = new EndingForm(Tr.Get("Msg.TvaRecap.title"), Tr.Get("Msg.TvaRecap.running"), EndingKind.Info))
                    info.ShowDialog();
                return;
            }
            var w = new TvaRecapWindow();
            w.ShowDialog();
            ReportTvaRecap(w.Result, w.UserCanceled, w.WriteError, w.AuthError, w.TotalSelected);
        }

        /// <summary>Bilan du récap TVA : rien après une annulation, sinon erreur de session ou d'écriture, ou décompte des déclarations écrites et des échecs.</summary>
        internal static void ReportTvaRecap(TvaRunResult result, bool userCanceled, string writeError, string authError, int totalSelected)
        {
            if (userCanceled) return;
            string message;
            EndingKind kind;
            if (authError != null) { message = authError; kind = EndingKind.Error; }
            else if (writeError != null) { message = Tr.Get("Msg.TvaRecap.writeError", writeError); kind = EndingKind.Error; }
            else if (result.OkCount == 0) { message = Tr.Get("Msg.TvaRecap.noneRead"); kind = EndingKind.Error; }
            else { message = Tr.Get("Msg.TvaRecap.done", result.OkCount, totalSelected); kind = result.FailedCount > 0 ? EndingKind.Warning : EndingKind.Success; }
            if (authError == null && !string.IsNullOrWhiteSpace(result?.Errors))
                message += "\n\n" + Tr.Get("Msg.TvaRecap.failures") + "\n" + result.Errors.TrimEnd();
            using (var form = new EndingForm(Tr.Get("Msg.TvaRecap.title"), message, kind))
                form.ShowDialog();
        }

        /// <summary>Connexion sans session, Déconnexion avec une session en cours.</summary>
        public bool GetVisible(Office.IRibbonControl control)
        {
            return (control.Id == "BtnLogout") == SessionState.IsLoggedIn;
        }

        public void OnAction(Office.IRibbonControl control)
        {
            switch (control.Id)
            {
                // Outils de cellule : un ExcelFunctions par clic, il capture la sélection à sa construction.
                case "BtnMajMin": new ExcelFunctions().Maj_Min(); break;
                case "BtnChangeSign": new ExcelFunctions().ChangeSign(); break;
                case "BtnRound": new ExcelFunctions().RunRound(); break;
                case "BtnCancelRound": new ExcelFunctions().CancelRound(); break;
                case "BtnIfError0": new ExcelFunctions().RunIfErrorZero(); break;
                case "BtnIfErrorEmpty": new ExcelFunctions().RunIfErrorEmpty(); break;
                case "BtnCancelIfError": new ExcelFunctions().CancelIfError(); break;
                case "BtnTrimSpaces": new ExcelFunctions().Supprespace(); break;
                case "BtnSumUp": new ExcelFunctions().RunSumUp(); break;
                case "BtnAudit": new ExcelFunctions().AuditFormule(); break;
                case "BtnMagicNumbers": new ExcelFunctions().DetectMagicNumbers(); break;
                // Factures : choix des fichiers, puis extraction ou rapprochement de la sélection.
                case "BtnInvoiceExtract": InvoiceRunner.ExtractFromPicker(); break;
                case "BtnInvoiceMatch": InvoiceRunner.MatchFromPicker(); break;
                case "BtnFichiersLies": ShowFichiersLies(); break;
                case "BtnTvaRecap": ShowTvaRecap(); break;
                // Volets d'aide : leurs vues WPF sont créées par ThisAddIn, hors d'OnAction.
                case "BtnHelp": Globals.ThisAddIn.ShowHelpPane(); break;
                case "BtnAideAudit": Globals.ThisAddIn.ShowAideAuditPane(); break;
                case "BtnShortcutManager": new ShortcutManagerForm().Show(); break;
                case "BtnShortcutIndex": new ShortcutIndexForm().Show(); break;
                // Aperçu des PDF et clips : le volet est ouvert si besoin, le mode de clip armé dans son viewer.
                case "BtnPdfPreview": Globals.ThisAddIn.ShowPdfPreview(); break;
                case "BtnTextClip": Globals.ThisAddIn.ShowPdfPane().ActivateTextClipMode(); break;
                case "BtnSumClip": Globals.ThisAddIn.ShowPdfPane().ActivateSumClipMode(); break;
                case "BtnTableClip": Globals.ThisAddIn.ShowPdfPane().ActivateTableClipMode(); break;
                case "BtnDeleteClip": Globals.ThisAddIn.DeleteActiveCellClip(); break;
                case "BtnAIAssistant": Globals.ThisAddIn.ShowAIAssistant(); break;
                case "BtnLogin": using (var f = new LoginForm()) f.ShowDialog(); break;
                case "BtnLogout": SessionState.Clear(); SessionStore.Clear(); break;
                case "BtnSettings": using (var f = new SettingsForm()) f.ShowDialog(); break;
                default:
                    Logger.Warn("Ribbon.OnAction: bouton inconnu " + control.Id);
                    break;
            }
        }
    }
}
