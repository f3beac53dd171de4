// Part of the Excel stand-in: opens CSV files as one workbook, one sheet each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public static class CsvBook
    {
        /// <summary>A workbook holding one sheet per CSV file (named after the file); none gives one empty sheet.</summary>
        public static Excel.Workbook Open(Excel.Application excel, IList<string> paths)
        {
            // Several CSV paths give one workbook here, with one sheet per file, whereas Excel
            // opens each CSV file as a workbook of its own.
            Excel.Workbook wb = excel.Workbooks.Add();
            Excel.Worksheet first = wb.Sheets[1];
            for (int i = 0; i < paths.Count; i++)
            {
                Excel.Worksheet ws = i == 0 ? first : wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                ws.Name = Path.GetFileNameWithoutExtension(paths[i]);
                Fill(ws, File.ReadAllText(paths[i], Encoding.UTF8));
            }
            if (paths.Count > 0) wb.Name = Path.GetFileNameWithoutExtension(paths[0]) + ".xlsx";
            first.Activate();
            return wb;
        }

        public static void Fill(Excel.Worksheet ws, string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
            char sep = lines.Count > 0 && lines[0].Count(c => c == ';') > lines[0].Count(c => c == ',') ? ';' : ',';
            for (int r = 0; r < lines.Count; r++)
            {
                var fields = Split(lines[r], sep);
                for (int c = 0; c < fields.Count; c++)
                {
                    string f = fields[c];
                    if (f.Length == 0) continue;
                    // A ';' file is written the French way: "1,5" is a number.
                    object v = sep == ';' && double.TryParse(f, NumberStyles.Float, CultureInfo.GetCultureInfo("fr-FR"), out double d) ? (object)d : f;
                    // Only a ';' file has its numbers parsed; in a ',' file every field stays
                    // text, unlike Excel, which turns numeric CSV fields into numbers.
                    ws.Cells[r + 1, c + 1].Value2 = v;
                }
            }
        }

        private static List<string> Split(string line, char sep)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == sep) { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            result.Add(sb.ToString());
            return result;
        }
    }
}
