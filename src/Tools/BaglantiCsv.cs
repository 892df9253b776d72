using System.Collections.Generic;
using System.Text;

namespace Ralvaro.Tools
{
    // Delimited text for the connection test: reads target lists, quotes the fields of the CSV files it writes.
    public static class BaglantiCsv
    {
        public static List<string[]> Parse(string text, char delimiter)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') { quoted = true; any = true; }
                else if (c == delimiter) { row.Add(field.ToString()); field.Clear(); any = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRow(rows, row, field, any);
                    any = false;
                }
                else { field.Append(c); any = true; }
            }
            EndRow(rows, row, field, any);
            return rows;
        }

        public static string Q(string field)
        {
            return "\"" + (field ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private static void EndRow(List<string[]> rows, List<string> row, StringBuilder field, bool any)
        {
            if (any)
            {
                row.Add(field.ToString());
                rows.Add(row.ToArray());
            }
            row.Clear();
            field.Clear();
        }
    }
}
