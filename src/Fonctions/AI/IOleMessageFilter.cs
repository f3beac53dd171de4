using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace FenlaLor.Fonctions.AI
{
    #region Filtre Ole

    /// <summary>
    /// Filtre Ole pour les interfaces d'automation.
    /// 
    /// Lorsque que le CLR est en attente d'une réponse à un appel d'automation, il bloque,
    /// mais il continue toujours à répondre aux demandes COM. Si l'objet appelant COM est
    /// apartment thread, le CLR répondra à l'appel COM même si un appel VBA est en cours d'exécution.
    /// 
    /// Ce filtre traite en outre les appels refusés lorsque l'application tente une interaction avec l'interface utilisateur.
    /// </summary>
    // ReSharper disable InconsistentNaming
    [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    /// <summary>
    /// Remplace le filtre Ole (IOleMessageFilter COM) pour les applications qui ont besoin
    /// d'interaction avec l'utilisateur.
    ///
    /// Lorsque l'application attend pour une action, les appels qui viennent de l'autre application
    /// sont refusés. Ici, si l'interface est occupée, on effectue un nouvel essai.
    /// </summary>
    internal sealed class OleMessageFilter : IOleMessageFilter
    {
        /// <summary>
        /// Délai minimal (ms) entre deux tentatives sur appel refusé. 150 ms évite
        /// la saturation CPU (boucle serrée sur SERVERCALL_RETRYLATER) tout en
        /// restant suffisamment court pour les interactions utilisateur.
        /// </summary>
        private const int RetryDelayMs = 150;

        /// <summary>
        /// Nombre maximal de tentatives par appel refusé. 200 × 150 ms = ~30 s,
        /// aligné sur la borne temporelle (dwTickCount &lt; 30000).
        /// </summary>
        private const int MaxRetryCount = 200;

        /// <summary>
        /// COM keeps one message filter per thread. Register replaces the current thread's filter
        /// and only that one.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        /// <summary>
        /// Enregistre le filtre de message de Ole.
        /// L'enregistrement d'un nouveau filtre retourne généralement un autre filtre que l'on conserve pour la restauration.
        /// </summary>
        public static IDisposable Register()
        {
            try
            {
                var newFilter = new OleMessageFilter();
                int hr = CoRegisterMessageFilter(newFilter, out var oldFilter);
                // A failed HRESULT returns a no-op scope so callers can always call Dispose, even
                // though nothing was registered.
                if (hr < 0)
                    return NullScope.Instance;
                // Disposing the scope puts the previous filter back, which may be null. It must be
                // disposed on the same thread that registered.
                return new Scope(oldFilter);
            }
            catch
            {
                return NullScope.Instance;
            }
        }

        private sealed class Scope : IDisposable
        {
            private IOleMessageFilter _previous;
            private bool _disposed;

            public Scope(IOleMessageFilter previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_disposed) return;
                // The flag is set before the call, so a second Dispose never registers the
                // previous filter again.
                _disposed = true;
                try
                {
                    CoRegisterMessageFilter(_previous, out var _);
                }
                catch
                {
                    // échec de restauration, ignore (il vaut mieux laisser Ole dans son état existant le cas échant)
                }
                _previous = null;
            }
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();
            public void Dispose() { /* Ne fait rien */ }
        }

        #region IOleMessageFilter Membres

        /// <summary>
        /// Gérer l'appel COM entrant
        /// </summary>
        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Every incoming call is accepted, so this process never rejects calls into itself
            // while it waits.
            return (int)Consts.SERVERCALL.ISHANDLED;
        }

        /// <summary>
        /// OLE's retry of a call (indicating either the call has been rejected or it has been handled for long enough that busy should be indicated).
        /// </summary>
        /// <returns>Return -1 to cancel the call and return RPC_E_CALL_REJECTED. >=0 to immediately retry the call.
        /// return >= 0 to indicate that COM should immediately retry the rejected call.
        /// </returns>
        [SuppressMessage("Microsoft.Assertion", "OperationDoesNotHandleVBInteropExceptions", Justification = "No VBA interop")]
        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // On ne réessaie que sur les rejets par interface occupée (SERVERCALL_RETRYLATER)
            // dans une fenêtre temporelle bornée. En dehors de ces conditions on annule
            // l'appel pour éviter toute boucle infinie (et tout gel de l'application).
            //
            // Le délai de retry (RetryDelayMs = 150 ms) évite de réémettre immédiatement
            // un appel bloqué pendant le dialogue d'erreur Excel, ce qui provoquerait une
            // saturation CPU (boucle serrée). 150 ms reste imperceptible côté utilisateur
            // et permet aux interactions de focus de se résoudre.
            if (ShouldRetryRejectedCall(dwRejectType, dwTickCount))
                return RetryDelayMs;

            // Returning the cancel value makes the pending call fail with RPC_E_CALL_REJECTED
            // instead of retrying again.
            return (int)Consts.TimeControl.Cancel;
        }

        /// <summary>
        /// Décide si un appel refusé mérite un retry.
        /// </summary>
        private static bool ShouldRetryRejectedCall(int dwRejectType, int dwTickCount)
        {
            // 2 is the SERVERCALL_RETRYLATER value of dwRejectType; SERVERCALL_REJECTED and any
            // other value fail at once.
            const int SERVERCALL_RETRYLATER = 2;

            // Condition 1 : seul le rejet "interface occupée" est retryable.
            if (dwRejectType != SERVERCALL_RETRYLATER)
                return false;

            // Condition 2 : fenêtre temporelle bornée (30 s).
            if (dwTickCount >= 30000)
                return false;

            return true;
        }

        /// <summary>
        /// Called from Ole whenever a message arrives that has not been processed.
        /// </summary>
        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Pending messages get default processing instead of being dropped while the outgoing
            // call is blocked.
            return (int)Consts.PendingMsg.WAITDEFPROCESS;
        }

        #endregion

        public OleMessageFilter() { }
    }

    /// <summary>Valeurs COM des réponses du filtre (SERVERCALL, PENDINGMSG) et annulation d'un appel refusé.</summary>
    internal static class Consts
    {
        public enum SERVERCALL { ISHANDLED = 0, REJECTED = 1, RETRYLATER = 2 }
        public enum PendingMsg { CANCELCALL = 0, WAITNOPROCESS = 1, WAITDEFPROCESS = 2 }
        public enum TimeControl { Cancel = -1 }
    }
    #endregion
}
