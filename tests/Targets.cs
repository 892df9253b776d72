/*
 * Writes a semicolon-separated target list with CRLF line ends and builds the argument dictionary
 * that points the tool at it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralvaro.Tools;

namespace Ralvaro.Tests
{
    // Target files and args for the connection test, keys and headers as the tool holds them.
    public static class Targets
    {
        public static readonly string Fixed = RalvaroRt.D("\u001C2 <:");
        public static readonly string[] Headers = { RalvaroRt.D("\u0013\u001F"), RalvaroRt.D("\u001B797\u001F;5"), RalvaroRt.D("\u0013\u000B"), RalvaroRt.D("\n4*-"), RalvaroRt.D("\u001B8122>1<"), RalvaroRt.D("\u00174<<") };

        public static string File(string dir, string[] headers, params string[][] rows)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "hedef listesi.csv");
            // The header row comes first, then each row; every field passes through BaglantiCsv.Q,
            // and the fixed file name means a second call for the same folder overwrites the file.
            System.IO.File.WriteAllText(path, string.Join("\r\n", new[] { headers }.Concat(rows).Select(r => string.Join(";", r.Select(BaglantiCsv.Q)))));
            return path;
        }

        public static Dictionary<string, string> Args(string file)
        {
            // Two keys get "1000" and the third holds the file path.
            return new Dictionary<string, string> { { RalvaroRt.D(".8(\r7292''\u001D\""), "1000" }, { RalvaroRt.D(">5+\r7292''\u001D\""), "1000" }, { RalvaroRt.D(".:*>;+\u001A4>6"), file } };
        }
    }
}
