using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>
        /// Runs an async call of the add-in's UI code to its end on this thread, as the UI thread would: its
        /// continuations are queued and run here between WinForms message pumps (a minute at most, so a lost one
        /// fails the test instead of hanging the run).
        /// </summary>
        public static T Pump<T>(Func<Task<T>> start)
        {
            var previous = SynchronizationContext.Current;
            var context = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Task<T> t = start();
                var deadline = DateTime.UtcNow.AddMinutes(1);
                while (!t.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("La tâche ne s'est pas terminée.");
                    while (context.Queue.TryDequeue(out var work)) work.Item1(work.Item2);
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(1);
                }
                return t.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        private sealed class QueueContext : SynchronizationContext
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> Queue = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue((d, state));
        }

        public static void Pump(Func<Task> start) => Pump(async () => { await start(); return true; });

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
