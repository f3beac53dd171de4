/*
 * Holds the user's preferences as a JSON-mapped object with French-interface defaults. Clone gives
 * an independent copy, and HasUserProfile is computed rather than stored.
 */
using Newtonsoft.Json;
using FenlaLor.Properties;

namespace FenlaLor.Models
{
    // Paramètres de l'application.
    public class AppSettings
    {
        // Langue de l'interface (fr | en).
        [JsonProperty("language")]
        public string Language { get; set; } = "fr";

        [JsonProperty("pdfPreviewTrigger")]
        public PdfPreviewTrigger PdfPreviewTrigger { get; set; } = PdfPreviewTrigger.ViaPreviewButton;

        [JsonProperty("updateChannel")]
        public string UpdateChannel { get; set; } = "stable";

        /// <summary>
        /// Stays null until a check time is assigned; Clone copies it as is.
        /// </summary>
        [JsonProperty("lastUpdateCheckUtc")]
        public System.DateTime? LastUpdateCheckUtc { get; set; }

        // Profil utilisateur, prénom + nom.
        [JsonProperty("userFirstName")]
        public string UserFirstName { get; set; }

        [JsonProperty("userLastName")]
        public string UserLastName { get; set; }

        // Couleurs personnalisées du Presse-Papier FEC. null = couleur par défaut
        // Format hex avec '#' : "#E2D9F3", "#CFE2F3", "#FCE4D6"
        [JsonProperty("clipColorText")]
        public string ClipColorText { get; set; }

        [JsonProperty("clipColorSum")]
        public string ClipColorSum { get; set; }

        [JsonProperty("clipColorTable")]
        public string ClipColorTable { get; set; }

        // True si prénom ET nom sont renseignés.
        [JsonIgnore]
        public bool HasUserProfile =>
            !string.IsNullOrWhiteSpace(UserFirstName) &&
            !string.IsNullOrWhiteSpace(UserLastName);

        /// <summary>
        /// Copies all nine stored properties; a new property must be added here or clones will lose
        /// it. Every copied value is a string, an enum or a nullable DateTime, so the copy shares
        /// no mutable state.
        /// </summary>
        public AppSettings Clone()
        {
            return new AppSettings
            {
                Language = Language,
                PdfPreviewTrigger = PdfPreviewTrigger,
                UpdateChannel = UpdateChannel,
                LastUpdateCheckUtc = LastUpdateCheckUtc,
                UserFirstName = UserFirstName,
                UserLastName = UserLastName,
                ClipColorText = ClipColorText,
                ClipColorSum = ClipColorSum,
                ClipColorTable = ClipColorTable,
            };
        }
    }
}
