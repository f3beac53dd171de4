using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.Undo
{
    /// <summary>
    /// Capture / restauration d'états de zones de cellules pour annulation.
    /// Stocke jusqu'à 5 snapshots (pile unique, tous classeurs confondus).
    ///
    /// Fonctionne pour toutes les feuilles : formules, valeurs, formats,
    /// couleurs (fond / police / bordure).
    /// </summary>
    public static class UndoManager
    {
        public const int MaxDepth = 5;

        /// <summary>
        /// Taille maximale d'une zone capturée, en cellules. Au-delà, la capture est refusée.
        /// </summary>
        public const long MaxCells = 500_000;

        private const int XlColorIndexNone = -4142;
        private const int XlColorIndexAutomatic = -4105;
        private const int XlLineStyleNone = -4142;
        private const string AddInProgId = "Lanbevan - ExcelAddIn";
        private const string OnUndoMacro = "'complement.xlam'!UndoStack_Div.UndoFromCtrlZ";

        private static readonly LinkedList<UndoSnapshot> _stack = new LinkedList<UndoSnapshot>();
        private static readonly object _lock = new object();

        /// <summary>Déclenché quand la pile change (capture, dépilement ou vidage).</summary>
        public static event Action StackChanged;

        public static int Count
        {
            get { lock (_lock) return _stack.Count; }
        }

        public static UndoSnapshot Peek()
        {
            lock (_lock) return _stack.First == null ? null : _stack.First.Value;
        }

        /// <summary>
        /// Capture la zone indiquée (volume limité à <see cref="MaxCells"/>).
        /// </summary>
        public static bool TryCapture(string label, Excel.Range zone, SnapshotScope scope, out string error,
                                       Action postRestore = null)
        {
            error = null;
            if (zone == null) { error = "Zone nulle"; return false; }
            // A scope of zero would produce an empty snapshot, and restoring it would do nothing,
            // so it is rejected.
            if (scope == 0) { error = "Scope vide"; return false; }

            try
            {
                // Cells.Count is checked before anything is read, so a zone larger than MaxCells
                // is rejected without any data being read.
                long count = zone.Cells.Count;
                if (count > MaxCells)
                {
                    error = $"Zone trop grande ({count:N0} cellules, max {MaxCells:N0})";
                    return false;
                }

                Excel.Worksheet ws = zone.Worksheet;
                Excel.Workbook wb = (Excel.Workbook)ws.Parent;
                UndoSnapshot snap = new UndoSnapshot
                {
                    Label = label,
                    WorkbookName = wb.Name,
                    SheetName = ws.Name,
                    Address = zone.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                    Scope = scope,
                    WasProtected = ws.ProtectContents,
                    PostRestore = postRestore,
                };

                if ((scope & SnapshotScope.Formula) != 0)
                    snap.Formula = PerArea(zone, a => a.Formula);

                // NumberFormat vaut null quand les cellules d'une Area n'ont pas le même format :
                // on les lit alors une à une.
                if ((scope & SnapshotScope.NumberFormat) != 0)
                    snap.NumberFormat = PerArea(zone, a => a.NumberFormat ?? FormatsPerCell(a));

                if ((scope & SnapshotScope.Value) != 0)
                    snap.Value2 = PerArea(zone, a => a.Value2);

                if ((scope & (SnapshotScope.InteriorColor | SnapshotScope.FontColor | SnapshotScope.Border)) != 0)
                    snap.Colors = CaptureColorsPerCell(zone, scope);

                Push(snap);
                return true;
            }
            catch (Exception ex)
            {
                // Any COM failure during capture, such as an inaccessible zone, turns into a false
                // return. In that case nothing is pushed.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Range.Formula sur une seule cellule renvoie un scalaire au lieu d'un tableau 2D.
        /// On normalise en 2D.
        /// </summary>
        private static object[,] AsMatrix(object raw)
        {
            object[,] m = raw as object[,];
            if (m != null) return m;
            return new object[,] { { raw } };
        }

        /// <summary>
        /// Range.Formula (ou Value2, NumberFormat) d'une zone multi-Areas ne renvoie que la
        /// première Area : une matrice par Area, dans l'ordre de zone.Areas.
        /// </summary>
        private static List<object[,]> PerArea(Excel.Range zone, Func<Excel.Range, object> read)
        {
            List<object[,]> list = new List<object[,]>();
            foreach (Excel.Range area in zone.Areas)
                list.Add(AsMatrix(read(area)));
            return list;
        }

        /// <summary>Les formats d'une Area lus cellule par cellule, à la forme de l'Area.</summary>
        private static object[,] FormatsPerCell(Excel.Range area)
        {
            int rows = area.Rows.Count, cols = area.Columns.Count;
            object[,] m = new object[rows, cols];
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    Excel.Range cell = (Excel.Range)area.Cells[r, c];
                    m[r - 1, c - 1] = cell.NumberFormat;
                    ReleaseCom(cell);
                }
            return m;
        }

        /// <summary>
        /// Capture les couleurs de fond, de police et de bordure cellule par cellule.
        /// </summary>
        private static List<CellColorState> CaptureColorsPerCell(Excel.Range zone, SnapshotScope scope)
        {
            List<CellColorState> list = new List<CellColorState>();
            bool needInterior = (scope & SnapshotScope.InteriorColor) != 0;
            bool needFont = (scope & SnapshotScope.FontColor) != 0;
            bool needBorder = (scope & SnapshotScope.Border) != 0;

            // Itérer sur toutes les zones (Areas) pour gérer les zones multi-Areas
            foreach (Excel.Range area in zone.Areas)
            {
                foreach (Excel.Range cell in area.Cells)
                {
                    try
                    {
                        CellColorState st = new CellColorState
                        {
                            Address = cell.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                        };

                        if (needInterior)
                        {
                            st.InteriorColor = Convert.ToInt32(cell.Interior.Color);
                            st.InteriorColorIndex = Convert.ToInt32(cell.Interior.ColorIndex);
                        }
                        if (needFont)
                        {
                            st.FontColor = Convert.ToInt32(cell.Font.Color);
                            st.FontColorIndex = Convert.ToInt32(cell.Font.ColorIndex);
                        }
                        if (needBorder)
                        {
                            CaptureBorders(cell, st);
                        }

                        list.Add(st);
                    }
                    catch
                    {
                        // Cellule inaccessible (ex. protégée) : on ignore
                    }
                    finally { ReleaseCom(cell); }
                }
            }
            return list;
        }

        private static readonly Excel.XlBordersIndex[] EdgeBorders = new[]
        {
            Excel.XlBordersIndex.xlEdgeLeft,
            Excel.XlBordersIndex.xlEdgeTop,
            Excel.XlBordersIndex.xlEdgeBottom,
            Excel.XlBordersIndex.xlEdgeRight,
        };

        private static void CaptureBorders(Excel.Range cell, CellColorState state)
        {
            state.BorderLineStyle = new int[EdgeBorders.Length];
            state.BorderWeight = new int[EdgeBorders.Length];
            state.BorderColor = new int[EdgeBorders.Length];

            for (int i = 0; i < EdgeBorders.Length; i++)
            {
                Excel.Border b = null;
                try
                {
                    b = cell.Borders[EdgeBorders[i]];
                    state.BorderLineStyle[i] = Convert.ToInt32(b.LineStyle);
                    state.BorderWeight[i] = Convert.ToInt32(b.Weight);
                    // The colour is read in its own try block, so a failing colour read keeps the
                    // line style and weight and stores colour 0.
                    try { state.BorderColor[i] = Convert.ToInt32(b.Color); }
                    catch { state.BorderColor[i] = 0; }
                }
                catch
                {
                    // Bordure illisible : on la considère comme absente (cf. restore)
                    state.BorderLineStyle[i] = XlLineStyleNone;
                }
                finally { ReleaseCom(b); }
            }
        }

        private static void RestoreBorders(Excel.Range cell, CellColorState state)
        {
            if (state.BorderLineStyle == null) return;
            for (int i = 0; i < EdgeBorders.Length; i++)
            {
                Excel.Border b = null;
                try
                {
                    b = cell.Borders[EdgeBorders[i]];
                    // A captured edge with LineStyle none, or one that could not be read, is
                    // cleared. Weight and colour are only applied to edges that actually had a
                    // line.
                    if (state.BorderLineStyle[i] == XlLineStyleNone)
                        b.LineStyle = Excel.XlLineStyle.xlLineStyleNone;
                    else
                    {
                        b.LineStyle = (Excel.XlLineStyle)state.BorderLineStyle[i];
                        b.Weight = (Excel.XlBorderWeight)state.BorderWeight[i];
                        b.Color = state.BorderColor[i];
                    }
                }
                catch { /* cellule inaccessible */ }
                finally { ReleaseCom(b); }
            }
        }

        private static void Push(UndoSnapshot snap)
        {
            lock (_lock)
            {
                // The newest snapshot sits at the front. Once the stack grows past MaxDepth (5),
                // the oldest entries are dropped from the back.
                _stack.AddFirst(snap);
                while (_stack.Count > MaxDepth)
                    _stack.RemoveLast();
            }
            // The event is raised outside the lock, so handlers can call Count or Peek without
            // deadlocking.
            RaiseChanged();
        }

        /// <summary>
        /// Arme le bouton natif Excel Annuler (et Ctrl+Z) avec le libellé du snapshot au sommet
        /// de la pile et la macro d'annulation. Ne fait rien si la pile est vide.
        /// </summary>
        public static void ArmCtrlZForTop()
        {
            UndoSnapshot top;
            lock (_lock)
            {
                top = _stack.First == null ? null : _stack.First.Value;
            }
            if (top == null) return;

            try
            {
                // This sets the label shown on Excel's own undo command and points it at the undo
                // macro. It must be called again after each Excel action, because Excel resets it.
                Globals.ThisAddIn.Application.OnUndo("Annuler '" + top.Label + "' (Outils Excel)", OnUndoMacro);
            }
            catch
            {
                // OnUndo peut être indisponible dans certains contextes — on ignore.
            }
        }

        /// <summary>
        /// Dépile le snapshot au sommet et le restaure, puis exécute l'éventuelle action
        /// post-restauration si la restauration a réussi.
        /// </summary>
        public static bool PopAndRestore(out string error)
        {
            UndoSnapshot snap;
            lock (_lock)
            {
                if (_stack.Count == 0)
                {
                    error = "Pile d'annulation vide.";
                    return false;
                }
                snap = _stack.First.Value;
                _stack.RemoveFirst();
            }

            // The snapshot has already been removed from the stack, so a failed restore loses it.
            // PostRestore runs only when the restore succeeds, and exceptions from it are
            // swallowed.
            bool ok = Restore(snap, out error);

            if (ok && snap.PostRestore != null)
            {
                try { snap.PostRestore(); } catch { }
            }

            RaiseChanged();
            return ok;
        }

        public static void Clear()
        {
            lock (_lock) _stack.Clear();
            RaiseChanged();
        }

        private static bool Restore(UndoSnapshot snap, out string error)
        {
            error = null;
            Excel.Application app = Globals.ThisAddIn.Application;
            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range zone = null;
            bool unprotected = false;
            // Calculation mode, events and screen updating are read before anything changes, so
            // the finally block can restore exactly these values.
            Excel.XlCalculation prevCalc = app.Calculation;
            bool prevEvents = app.EnableEvents;
            bool prevScreen = app.ScreenUpdating;

            try
            {
                wb = FindWorkbook(snap.WorkbookName);
                if (wb == null)
                {
                    error = $"Le classeur « {snap.WorkbookName} » n'est plus ouvert.";
                    return false;
                }

                // If the sheet name is not found, the indexer may throw instead of returning null.
                // That case also ends in the catch block with the COM error message.
                ws = wb.Sheets[snap.SheetName] as Excel.Worksheet;
                if (ws == null)
                {
                    error = $"La feuille « {snap.SheetName} » n'existe plus dans « {snap.WorkbookName} ».";
                    return false;
                }

                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;

                // Unprotect is called without a password. On a sheet protected with a password, it
                // throws, and the catch below returns false with the exception message.
                unprotected = ws.ProtectContents;
                if (unprotected)
                    ws.Unprotect(Type.Missing);

                // Activer le classeur et la feuille pour que les restaurations
                // opèrent sur la cellule visible à l'utilisateur (sinon Excel
                // applique les changements à la fenêtre courante).
                try { wb.Activate(); ws.Activate(); } catch { }

                // Zone d'application des restaurations
                bool needZone = ((snap.Scope & SnapshotScope.NumberFormat) != 0 && snap.NumberFormat != null)
                             || ((snap.Scope & SnapshotScope.Formula) != 0 && snap.Formula != null)
                             || ((snap.Scope & SnapshotScope.Value) != 0 && snap.Value2 != null && (snap.Scope & SnapshotScope.Formula) == 0);
                // The zone is resolved only when a bulk property will be written. Colour-only
                // snapshots work cell by cell from their own stored addresses.
                if (needZone)
                    zone = ws.Range[snap.Address, Type.Missing];

                // NumberFormat AVANT la valeur : si le format est "Standard" (cas par
                // défaut) ou "@" (texte), et qu'on écrit la valeur d'origine après,
                // Excel applique le format d'abord puis remplace la valeur numérique
                // ou textuelle. Sans cet ordre, on pourrait garder un format plus
                // restrictif qui transforme la valeur (ex. "0,00" arrondit).
                if ((snap.Scope & SnapshotScope.NumberFormat) != 0 && snap.NumberFormat != null)
                    WritePerArea(zone, snap.NumberFormat, (a, v) => a.NumberFormat = v);

                if ((snap.Scope & SnapshotScope.Formula) != 0 && snap.Formula != null)
                    WritePerArea(zone, snap.Formula, (a, v) => a.Formula = v);

                // Value2 is written only when Formula is not in the scope. Writing formulas
                // already restores constant values, and writing Value2 afterwards would replace
                // those formulas with their cached results.
                if ((snap.Scope & SnapshotScope.Value) != 0 && snap.Value2 != null && (snap.Scope & SnapshotScope.Formula) == 0)
                    WritePerArea(zone, snap.Value2, (a, v) => a.Value2 = v);

                // Restaurer les couleurs (fond / police / bordures) cellule par cellule
                if ((snap.Scope & (SnapshotScope.InteriorColor | SnapshotScope.FontColor | SnapshotScope.Border)) != 0
                    && snap.Colors != null)
                {
                    RestoreColorsPerCell(ws, snap);
                }

                // The sheet's protection state is set back to its state at capture time, not its
                // state before this restore. Protect() is called without arguments, so any earlier
                // password or protection options are not reapplied.
                if (snap.WasProtected && !ws.ProtectContents)
                    ws.Protect();
                if (!snap.WasProtected && ws.ProtectContents)
                    ws.Unprotect(Type.Missing);

                app.CutCopyMode = 0;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // A write that fails after the sheet was unprotected above must not leave it
                // unprotected.
                if (unprotected && !ws.ProtectContents)
                    try { ws.Protect(); } catch { }
                return false;
            }
            finally
            {
                // The finally block releases the COM objects and restores ScreenUpdating,
                // EnableEvents and Calculation on every path. This includes the early returns for
                // a missing workbook or sheet, when the settings were never changed.
                ReleaseCom(zone);
                ReleaseCom(ws);
                ReleaseCom(wb);
                app.ScreenUpdating = prevScreen;
                app.EnableEvents = prevEvents;
                app.Calculation = prevCalc;
            }
        }

        private static void RestoreColorsPerCell(Excel.Worksheet ws, UndoSnapshot snap)
        {
            bool needInterior = (snap.Scope & SnapshotScope.InteriorColor) != 0;
            bool needFont = (snap.Scope & SnapshotScope.FontColor) != 0;
            bool needBorder = (snap.Scope & SnapshotScope.Border) != 0;

            foreach (CellColorState st in snap.Colors)
            {
                Excel.Range cell = null;
                try
                {
                    // The stored addresses are relative (A1, not $A$1) and are resolved against
                    // the captured sheet. Each cell is therefore found by address, not by its
                    // position in the zone.
                    cell = ws.Range[st.Address, Type.Missing];

                    if (needInterior)
                    {
                        // An index of xlColorIndexNone (-4142) means there was no fill. Setting
                        // that index clears the fill; writing the RGB colour back would paint a
                        // solid fill.
                        if (st.InteriorColorIndex == XlColorIndexNone)
                        {
                            cell.Interior.ColorIndex = XlColorIndexNone;
                        }
                        else
                        {
                            cell.Interior.Color = st.InteriorColor;
                        }
                    }

                    if (needFont)
                    {
                        // An automatic font colour is restored through its index, so the font
                        // follows the automatic colour again and does not become a fixed RGB
                        // value.
                        if (st.FontColorIndex == XlColorIndexAutomatic)
                        {
                            cell.Font.ColorIndex = XlColorIndexAutomatic;
                        }
                        else
                        {
                            cell.Font.Color = st.FontColor;
                        }
                    }

                    if (needBorder)
                    {
                        RestoreBorders(cell, st);
                    }
                }
                catch { /* cellule protégée ou inaccessible — on ignore */ }
                finally { ReleaseCom(cell); }
            }
        }

        /// <summary>
        /// Écrit chaque matrice capturée dans son Area : une matrice écrite sur une zone
        /// multi-Areas serait recopiée dans chacune.
        /// </summary>
        private static void WritePerArea(Excel.Range zone, List<object[,]> matrices, Action<Excel.Range, object> write)
        {
            int i = 0;
            foreach (Excel.Range area in zone.Areas)
                write(area, UnwrapIfScalar(matrices[i++]));
        }

        /// <summary>
        /// Si la matrice est 1×1, on restaure en scalaire — évite les problèmes
        /// avec Range.Value2 sur matrice 1×1 qui changent parfois le type interne.
        /// </summary>
        private static object UnwrapIfScalar(object[,] m)
        {
            // A single-cell snapshot was wrapped by AsMatrix, so it is unwrapped here and written
            // back as the original scalar.
            if (m.GetLength(0) == 1 && m.GetLength(1) == 1)
                return m[m.GetLowerBound(0), m.GetLowerBound(1)];
            return m;
        }

        private static Excel.Workbook FindWorkbook(string name)
        {
            foreach (Excel.Workbook wb in Globals.ThisAddIn.Application.Workbooks)
            {
                // Workbook names are compared without regard to case, so a workbook renamed or
                // reopened under another path but with the same name still matches.
                if (string.Equals(wb.Name, name, StringComparison.OrdinalIgnoreCase))
                    return wb;
            }
            return null;
        }

        private static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                // FinalReleaseComObject drops every reference count on this wrapper, so callers
                // must not use the object after it has been released.
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }

        private static void RaiseChanged()
        {
            // The delegate is copied to a local first, so it cannot change between the null check
            // and the call. Exceptions thrown by handlers are swallowed.
            Action h = StackChanged;
            if (h == null) return;
            try { h(); } catch { }
        }
    }
}
