/*
 * Keeps the session in one static field and raises Changed after every Set or Clear, with a null
 * sender, so listeners re-read the static properties.
 */
using System;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    /// <summary>
    /// État global de la session en mémoire pour cette exécution d'Excel.
    /// Persisté dans %LOCALAPPDATA%\Vernalys-ExcelAddIn\session.dat via SessionStore.Save/Load.
    /// </summary>
    public static class SessionState
    {
        private static SessionData _current;
        public static event EventHandler Changed;

        public static SessionData Current => _current;
        /// <summary>
        /// With no session held, both flags are false. With one held, exactly one is true, decided
        /// by comparing ExpiresAt with UtcNow.
        /// </summary>
        public static bool IsLoggedIn => _current != null && _current.ExpiresAt > DateTime.UtcNow;
        public static bool IsExpired => _current != null && _current.ExpiresAt <= DateTime.UtcNow;
        public static string EnterpriseName => _current?.EnterpriseName;
        public static BrandingInfo Branding => _current?.Branding;

        public static void Set(SessionData data)
        {
            _current = data;
            RaiseChanged();
        }

        public static void Clear()
        {
            _current = null;
            RaiseChanged();
        }

        private static void RaiseChanged()
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
