/*
 * Drives the program through Program.Main with a tool name and key=value arguments, reading its
 * exit code and the report path it prints last. It also builds MainForm to check which tools it
 * lists and how its search box filters them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Ralvaro.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandLineRunsToolByClassNameToItsCodeAndReport()
        {
            string file = Targets.File(Path.Combine(Path.GetTempPath(), "ralvaro-komut"), Targets.Headers, new[] { "1", "localhost", "127.0.0.1", "7", "yerel", Targets.Fixed });
            TextWriter stdout = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            int code;
            // Console.Out is restored in finally so a throw from Main does not leave later tests
            // writing into this StringWriter.
            try { code = Program.Main(new[] { "BaglantiTestTool" }.Concat(Targets.Args(file).Select(a => a.Key + "=" + a.Value)).Concat(new[] { RalvaroRt.D("2><<8") + "=eşleşmez" }).ToArray()); }
            finally { System.Console.SetOut(stdout); }

            Assert.Equal(2, code);
            // The last printed line, with any carriage return trimmed, must be the path of an
            // existing report.
            Assert.True(File.Exists(output.ToString().Trim().Split('\n').Last().TrimEnd('\r')));
            Assert.Equal(1, Program.Main(new[] { "YokTool", "a=b" }));
        }

        [Fact]
        public void WindowListsVisibleToolsAndSearchNarrowsThem()
        {
            using (var form = new MainForm())
            {
                Assert.Equal(ToolRegistry.All.Where(t => t.Info.Group != ToolGroup.Hidden), form.Listed);
                Assert.Equal(2, form.Listed.Count());
                Control box = form.Search.Controls[0];
                box.Text = "bulunmayan araç";
                Assert.Empty(form.Listed);
                box.Text = string.Empty;
                Assert.Equal(2, form.Listed.Count());
            }
        }
    }
}
