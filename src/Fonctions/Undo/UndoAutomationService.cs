using System.Runtime.InteropServices;

namespace FenlaLor.Fonctions.Undo
{
    /// <summary>
    /// Service COM exposé pour Application.Run depuis les macros VBA.
    /// Permet de déclencher un undo depuis une macro (par exemple
    /// associée à Ctrl+Z).
    ///
    /// Nécessite que le projet soit enregistré COM (flag ComVisible(true) +
    /// ClassInterface).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UndoAutomationService
    {
        public bool PopAndRestoreFromCtrlZ()
        {
            // The out parameter is dropped, so a macro gets only true or false, without the reason
            // for a failure.
            return UndoManager.PopAndRestore(out _);
        }

        public int RemainingCount() => UndoManager.Count;
    }
}
