/*
 * Checks the rules ToolRunner and ToolContext apply to a run: the exit code follows the worst
 * logged level, inline sections stand above a tab set of panes, and a cancelled or failing run
 * still ends with a report. TestTool lets each test supply the tool's body as a lambda.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ralvaro.Tools;
using Xunit;

namespace Ralvaro.Tests
{
    public class FrameTests
    {
        [Fact]
        public void SqlPsModulRunsToItsResultAndWritesReportWithTabAndLog()
        {
            Tool tool = ToolRegistry.Find("SqlPsModulTool");
            var ctx = new ToolContext(tool, new Dictionary<string, string>());
            int code = ToolRunner.Execute(tool, ctx);

            Assert.Equal(1, code);
            Assert.Contains(ctx.Lines, l => l.Level == Level.Error);
            string html = File.ReadAllText(ctx.ReportPath);
            Assert.Contains("class=\"tabset\"", html);
            Assert.Single(ctx.TabTitles);
            // Besides the HTML report, a second file with the same name and another extension must
            // sit beside it.
            Assert.True(File.Exists(Path.ChangeExtension(ctx.ReportPath, RalvaroRt.D("t77>"))));
        }

        [Fact]
        public void CodeFollowsTheWorstLevel()
        {
            var ctx = new ToolContext(new TestTool(c => { }), null);
            ctx.Ok(1, "a");
            Assert.Equal(0, ctx.Code);
            ctx.Warn(2, "b");
            // Ok keeps 0 and a warning raises it to 2; an error then sets 1, and a later warning
            // does not put it back to 2, so error outranks warning though its number is smaller.
            Assert.Equal(2, ctx.Code);
            ctx.Error(3, "c");
            ctx.Warn(4, "d");
            Assert.Equal(1, ctx.Code);
        }

        [Fact]
        public void TabSectionsGetPanesAndInlineSectionsStandAbove()
        {
            var tool = new TestTool(c => { c.AddSection("Özet", "<p>inline</p>"); c.AddTabSection("Tablo", "<p>tab</p>"); });
            var ctx = new ToolContext(tool, null);
            ToolRunner.Execute(tool, ctx);

            string html = File.ReadAllText(ctx.ReportPath);
            int inline = html.IndexOf("<p>inline</p>"), tabs = html.IndexOf("<div class=\"tabset\">"), tab = html.IndexOf("<div class=\"pane\"><p>tab</p>");
            // IndexOf gives -1 when text is missing, so inline >= 0 with each later index greater
            // proves all three exist in order: inline section, then tab set, then the tab's pane.
            Assert.True(inline >= 0 && tabs > inline && tab > tabs);
            Assert.Contains(">Tablo</label>", html);
            Assert.DoesNotContain("<h2>Tablo</h2>", html);
        }

        [Fact]
        public void CancelledRunEndsInWarningWithReport()
        {
            var tool = new TestTool(c => c.Cancel.ThrowIfCancellationRequested());
            // The token is already cancelled, so ThrowIfCancellationRequested throws
            // OperationCanceledException at once, and the runner turns that into code 2 with a
            // closing warning.
            var ctx = new ToolContext(tool, null) { Cancel = new CancellationToken(true) };
            Assert.Equal(2, ToolRunner.Execute(tool, ctx));
            Assert.Equal("İşlem iptal edildi.", ctx.Lines.Last(l => l.Level == Level.Warn).Message);
            Assert.True(File.Exists(ctx.ReportPath));
        }

        [Fact]
        public void FailingRunEndsInErrorWithReport()
        {
            var tool = new TestTool(c => { throw new InvalidOperationException("bozuk"); });
            var ctx = new ToolContext(tool, null);
            Assert.Equal(1, ToolRunner.Execute(tool, ctx));
            // The exception's message follows the "Beklenmeyen hata: " prefix, and the report
            // marks the run with "HATA".
            Assert.StartsWith("Beklenmeyen hata: bozuk", ctx.Lines.Single(l => l.Level == Level.Error).Message);
            Assert.Contains("HATA", File.ReadAllText(ctx.ReportPath));
        }
    }
}
