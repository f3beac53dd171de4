using System;
using System.ComponentModel;
using System.Windows.Media;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Fichier dans le dossier d'un deal DealCloud, avec état de liaison.
    /// </summary>
    public class FichierLie : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Nom { get; set; }

        // Chemin relatif depuis le dossier deal DealCloud, hors fichier (ex: "1_!Reports/Sous-dossier").
        // Chaîne vide pour les fichiers à la racine du dossier deal.
        public string FolderPath { get; set; } = string.Empty;

        public DateTime DateModif { get; set; }
        public long PoidsOctets { get; set; }
        public bool EstLie { get; set; }
        public bool ExtraitOcr { get; set; }

        // Source d'extraction OCR du fichier.
        //   "native" → PDF natif, texte récupéré sans OCR
        //   "azure"  → scan OCRisé via Azure
        //   autre    → libellé générique si ExtraitOcr, sinon null
        public string OcrSource { get; set; }

        // Libellé lisible de la source OCR, ou null si ExtraitOcr==false et source inconnue.
        public string OcrSourceLabel
        {
            get
            {
                // A null or unlisted source falls to default, so the label is null unless
                // ExtraitOcr is true.
                switch (OcrSource)
                {
                    case "native":
                        return Tr.Get("Dlg.FichiersLies.ocrSource.native");
                    case "azure":
                        return Tr.Get("Dlg.FichiersLies.ocrSource.azure");
                    default:
                        return ExtraitOcr
                            ? Tr.Get("Dlg.FichiersLies.tooltip.ocrDone")
                            : null;
                }
            }
        }

        public string CheminAffiche { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Only a real change raises PropertyChanged; assigning the current value is
                // silent.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        /// <summary>
        /// Libellé d'extension du fichier — hardcodé "PDF".
        /// </summary>
        public string ExtLabel
        {
            get { return "PDF"; }
        }

        /// <summary>
        /// Couleur unique de la pastille d'extension — rouge (#C42B1C) pour PDF.
        /// </summary>
        public Brush TypeBrush
        {
            // A new brush is built on each read; 196, 43, 28 is #C42B1C.
            get { return new SolidColorBrush(Color.FromRgb(196, 43, 28)); }
        }

        public string DateModifAffiche
        {
            // Day first with a 24-hour clock; the "/" and ":" are replaced by the current
            // culture's separators.
            get { return DateModif.ToString("dd/MM/yyyy HH:mm"); }
        }

        public string PoidsAffiche
        {
            get
            {
                // One decimal with a comma whatever the culture, e.g. 1 572 864 bytes gives "1,5
                // Mo".
                if (PoidsOctets >= 1024L * 1024L)
                    return (PoidsOctets / (1024.0 * 1024.0)).ToString("0.0").Replace('.', ',') + " Mo";
                if (PoidsOctets >= 1024L)
                    return (PoidsOctets / 1024) + " Ko";
                return PoidsOctets + " o";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
