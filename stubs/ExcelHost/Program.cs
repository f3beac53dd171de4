// Entry point of the Excel stand-in: ExcelHost.exe [book.csv ...]
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ExcelHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var excel = new Microsoft.Office.Interop.Excel.Application();
            CsvBook.Open(excel, args.ToList());
            var loader = new AddInLoader(excel);
            var form = new HostForm(loader);
            Application.ThreadException += (s, e) => form.Report(e.Exception);
            loader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenlaLor.dll"));
            form.BuildRibbon();
            Application.Run(form);
        }
    }
}
