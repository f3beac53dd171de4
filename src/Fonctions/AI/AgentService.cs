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
}
