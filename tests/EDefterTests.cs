/*
 * Runs the registered tools end to end through ToolRegistry and ToolRunner, then checks what each
 * leaves in its ToolContext: logged lines, exit code and report files. ImzalayiciTool.QuickCheck
 * is called directly. ElevatedChild.RunAndWait gets a target file from Targets and runs a tool
 * with those arguments in a child process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralvaro.Tools;
using Xunit;

namespace Ralvaro.Tests
{
    public class EDefterTests
    {
        [Fact]
        public void ScenarioChecksRunsSignerToolThenConnectionTest()
        {
            Tool tool = ToolRegistry.Find(RalvaroRt.D("\x53\x65\x6E\x61\x72\x79\x6F\x2D\x45\x44\x65\x66\x74\x65\x72"));
            var ctx = new ToolContext(tool, new Dictionary<string, string>());
            ToolRunner.Execute(tool, ctx);

            Assert.Contains(ctx.Lines, l => l.Message.StartsWith(RalvaroRt.D("\xC4\xB0\x6D\x7A\x61\x6C\x61\x79\xC4\xB1\x63\xC4\xB1\x20\x61\x72\x61\x63\x69\x20\x63\x69\x6B\x74\x69\x3A")));
            string prefix = RalvaroRt.D("\x52\x61\x70\x6F\x72\x3A\x20");
            // Single fails unless exactly one logged line carries the prefix, and the rest of that
            // line must be the path of an existing file.
            string report = ctx.Lines.Select(l => l.Message).Single(m => m.StartsWith(prefix)).Substring(prefix.Length);
            Assert.True(File.Exists(report));
            Assert.True(File.Exists(ctx.ReportPath));
        }

        [Fact]
        public void QuickCheckFindsEachUnreadableServiceWithoutNeedingAdmin()
        {
            bool needsAdmin;
            List<string> bad = ImzalayiciTool.QuickCheck(out needsAdmin);
            // Both entries are expected in this order, SCardSvr then CertPropSvc, with needsAdmin
            // left false.
            Assert.Equal(2, bad.Count);
            Assert.StartsWith("SCardSvr: durumu okunamadı", bad[0]);
            Assert.StartsWith("CertPropSvc: durumu okunamadı", bad[1]);
            Assert.False(needsAdmin);
        }

        [Fact]
        public void SignerToolWithBothFlagsNeitherAsksNorInforms()
        {
            Tool tool = ToolRegistry.Find(RalvaroRt.D("36\"82>%41:"));
            var ctx = new ToolContext(tool, new Dictionary<string, string> { { RalvaroRt.D(";.,6\u0007:/"), RalvaroRt.D("k") }, { RalvaroRt.D(")>+*7%"), RalvaroRt.D("k") } });
            // The run goes on a worker task so that a blocked call, such as a modal message box,
            // makes Wait time out and fail the test instead of hanging it.
            Task<int> run = Task.Run(() => ToolRunner.Execute(tool, ctx));

            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "a message box is waiting");
            Assert.Equal(1, run.Result);
            Assert.DoesNotContain(ctx.Lines, l => l.Message.StartsWith("Beklenmeyen hata"));
            // Exactly two error lines and no "Beklenmeyen hata" line, which ToolRunner logs when
            // an exception escapes a tool.
            Assert.Equal(2, ctx.Lines.Count(l => l.Level == Level.Error));
        }

        [Fact]
        public void ElevatedChildCommandLineIsReadBackIntoTheSameToolAndArgs()
        {
            // The folder name holds a space and a non-ASCII letter, and the extra value below
            // holds quotes, a space and trailing backslashes, all of which the child's command
            // line has to carry.
            string file = Targets.File(Path.Combine(Path.GetTempPath(), "ralvaro alt süreç"), Targets.Headers, new[] { "1", "localhost", "127.0.0.1", "7", "yerel", Targets.Fixed });
            Dictionary<string, string> args = Targets.Args(file);
            args[RalvaroRt.D("2><<8")] = "yok \"a b\" c\\\\";

            // Expects 2, the code a ToolContext gives when its worst line is a warning.
            Assert.Equal(2, ElevatedChild.RunAndWait(ToolRegistry.Find(RalvaroRt.D("8:?5?1(4")), args, null, null, false));
        }
    }
}
