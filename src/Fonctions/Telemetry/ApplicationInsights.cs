using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace FenlaLor.Fonctions.Telemetry
{
    /// <summary>
    /// Télémétrie applicative, envoyée via ThisAddIn.TelemetryLogger.
    /// 
    /// Seuls le nom de la fonction, le nombre de cellules et le succès sont envoyés.
    /// </summary>
    internal class ApplicationInsights
    {
        /// <summary>
        /// Returns silently when offline or when no logger is set, so a caller never fails because
        /// of telemetry.
        /// </summary>
        public static void ApplicationInsight(string fonction, double cellules, bool success)
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return;
            if (ThisAddIn.TelemetryLogger == null) return;

            try
            {
                ThisAddIn.TelemetryLogger.LogInformation(
                    "Fonction {FunctionName} utilisée sur {Cells} cellules (success={Success})",
                    fonction ?? "(null)",
                    cellules,
                    success);
            }
            catch (Exception ex)
            {
                // Logging errors are only traced, never rethrown, so telemetry cannot break the
                // calling feature.
                Trace.WriteLine("Erreur télémétrie : " + ex.Message);
            }
        }
    }
}
