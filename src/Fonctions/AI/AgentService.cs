using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Models;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Apply and ApplyAllTurn both accept the change; Refuse rejects it.
    /// </summary>
    internal enum ApprovalDecision { Apply, ApplyAllTurn, Refuse }

    /// <summary>
    /// COM binds this interface by its IID, so the GUID and the IUnknown layout must stay as
    /// declared; the vtable order of the three methods below must also not change.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig returns the raw int status to COM instead of turning it into exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType);
    }
}
