using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ExcelHost;
using Server;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace FenlaLor.Tests
{
    /// <summary>
    /// The add-in started once per test run in the Excel stand-in, as ExcelHost starts it
    /// (Globals can be set only once). The user's data folder is a temporary one.
    /// </summary>
    public static class TestHost
    {
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "fenlalor-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string UpdatesDir = Path.Combine(DataDir, "updates");
        private static AddInLoader _loader;

        /// <summary>The servers' stand-in, in this process on a free loopback port; it serves UpdatesDir's files.</summary>
        public static ServerHost Server { get; private set; }

        [ModuleInitializer]
        internal static void UseTemporaryDataFolder()
        {
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", DataDir);
        }

        /// <summary>Before any client reads its base URL (in static initialisers).</summary>
        [ModuleInitializer]
        internal static void StartServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(UpdatesDir);
            Server = ServerHost.Start(port, UpdatesDir);
            Environment.SetEnvironmentVariable("FENLALOR_SERVER_URL", Server.Url);
        }

        public static string ShortcutsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0", "myshortcuts.json");

        /// <summary>Starts the add-in if needed, with a user shortcuts file of two entries.</summary>
        public static AddInLoader Start()
        {
            if (_loader != null) return _loader;
            Directory.CreateDirectory(Path.GetDirectoryName(ShortcutsFile));
            File.WriteAllText(ShortcutsFile, "[{\"type\":\"INT\",\"keys\":\"^+J\",\"color\":\"#FFEE00\"},{\"type\":\"MaMacro\",\"keys\":\"^+K\"}]");
            var excel = new Excel.Application();
            CsvBook.Open(excel, new string[0]);
            var loader = new AddInLoader(excel);
            loader.Load(typeof(FenlaLor.ThisAddIn).Assembly.Location);
            return _loader = loader;
        }

        public static Excel.Application Excel => Start().Excel;

        /// <summary>A fresh sheet holding the given rows (strings starting with "=" are formulas), made active.</summary>
        public static Excel.Worksheet NewSheet(params object[][] rows)
        {
            Excel.Workbook wb = Excel.ActiveWorkbook;
            Excel.Worksheet ws = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null) ws.Cells[r + 1, c + 1].Formula = rows[r][c];
            ws.Activate();
            return ws;
        }
    }
}
