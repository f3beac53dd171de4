using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Nœud d'un arbre de dossiers (panneau gauche de la modale Fichiers liés).
    ///
    /// Chaque Dossier peut contenir une collection hiérarchique de
    /// sous-dossiers (SousDossiers), permettant la navigation arborescente à la
    /// façon de l'Explorateur Windows.
    /// </summary>
    public class Dossier : INotifyPropertyChanged
    {
        public string Nom { get; set; }
        public bool EstRacine { get; set; }
        public int NbFichiers { get; set; }
        /// <summary>
        /// A count of zero or below shows a dash instead of a number, e.g. 0 gives "—" and 12 gives
        /// "12".
        /// </summary>
        public string NbFichiersAffiche => NbFichiers > 0 ? NbFichiers.ToString() : "—";

        // Chemin complet du dossier (ex: "1_!Reports/Sous-dossier", sans slash final).
        public string Chemin { get; set; } = string.Empty;

        // Liste des sous-dossiers directement enfants de ce dossier.
        public ObservableCollection<Dossier> SousDossiers { get; } = new ObservableCollection<Dossier>();

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            // Raises PropertyChanged on every assignment, even when the value is the same.
            set { _isExpanded = value; OnChanged(nameof(IsExpanded)); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Same rule as IsExpanded: each set notifies the view, changed or not.
            set { _isSelected = value; OnChanged(nameof(IsSelected)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
