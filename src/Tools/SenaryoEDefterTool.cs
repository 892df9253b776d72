/*
 * Checks the signer state with ImzalayiciTool.QuickCheck and logs each problem found. When
 * elevation is indicated and few problems exist, it first tries a quiet start. If problems remain,
 * it runs a second registered tool, in-process or through an elevated child, and then checks
 * again. A third registered tool always runs afterwards. Its error lines are filtered and
 * reported, and its exit code decides whether the run ends with an OK line or with errors plus the
 * report path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvaro.Tools
{
    // E-Defter imzalayicisini kontrol eder; duruyorsa baslatir ya da
    // Imzalayici aracini calistirir, ardindan e-Defter uyumluluk taramasini raporlar.
    [ToolInfo(ToolGroup.Hidden, 95)]
    public sealed class SenaryoEDefterTool : Tool
    {
        public override string Id          { get { return RalvaroRt.D("\x53\x65\x6E\x61\x72\x79\x6F\x2D\x45\x44\x65\x66\x74\x65\x72"); } }
        public override string Name        { get { return RalvaroRt.D("\x53\x65\x6E\x61\x72\x79\x6F\x20\x45\x2D\x44\x65\x66\x74\x65\x72\x20\x64\x65\x73\x74\x65\x67\x69\x20"); } }
        public override string ReportPrefix { get { return RalvaroRt.D("\t>68,&3\u00027\u001757\"2&"); } }
        public override bool NeedsAdmin    { get { return false; } } // gerekirse UAC ile alt surec aciliyor

        public const string HedefFiltresi = "signapi|edefter|kamusm|imzalayici|quickconnect|defter";

        public override void Run(ToolContext ctx)
        {
            ctx.Info(5, RalvaroRt.D(""));
            bool needsAdmin;
            // An empty list means nothing is wrong; needsAdmin is an out value telling whether the
            // problems need elevation to fix.
            var bad = ImzalayiciTool.QuickCheck(out needsAdmin);
            if (bad.Count == 0)
            {
                ctx.Ok(10, RalvaroRt.D("\x45\x2D\x44\x65\x66\x74\x65\x72\x20\x69\x6D\x7A\x61\x6C\x61\x79\x69\x63\x69\x73\x69\x20\x63\x61\x6C\x69\x73\x69\x79\x6F\x72\x2E"));
            }
            else
            {
                foreach (var b in bad) ctx.Info(10, RalvaroRt.D("\u0018.4>+e|") + b);
                // The quiet start is tried only with elevation indicated and at most two problems.
                // For example, two problems with needsAdmin true go to StartQuiet, while three
                // skip straight to the full tool. The list is refreshed so the later steps see the
                // new state.
                if (needsAdmin && bad.Count <= 2)
                {
                    ImzalayiciTool.StartQuiet(ctx, 15);
                    bad = ImzalayiciTool.QuickCheck(out needsAdmin);
                }
                if (bad.Count > 0)
                {
                    ctx.Info(20, RalvaroRt.D("\x53\x69\x73\x74\x65\x6D\x20\x61\x72\x61\x63\x69\x6C\x61\x72\x69\x20\x49\x2E\x43\x2E\x20\x69\x6D\x7A\x61\x20\x6B\x6F\x6E\x74\x72\x6F\x6C\xC3\xBC\x20\x21")
                        + string.Join(RalvaroRt.D("ztx"), bad));
                    // The tool is looked up by id, and both arguments get the same fixed value.
                    var imz = ToolRegistry.Find(RalvaroRt.D("36\"82>%41:"));
                    var args = new Dictionary<string, string> { { RalvaroRt.D(";.,6\u0007:/"), RalvaroRt.D("k") }, { RalvaroRt.D(")>+*7%"), RalvaroRt.D("k") } };
                    try
                    {
                        // An elevated process runs the tool in-process through ToolRunner;
                        // otherwise ElevatedChild launches it and this call waits. Either way the
                        // returned code is only logged, never tested.
                        int c = Win.IsAdmin()
                            ? ToolRunner.Execute(imz, new ToolContext(imz, args))
                            : ElevatedChild.RunAndWait(imz, args, null, null, false);
                        ctx.Info(40, RalvaroRt.D("\xC4\xB0\x6D\x7A\x61\x6C\x61\x79\xC4\xB1\x63\xC4\xB1\x20\x61\x72\x61\x63\x69\x20\x63\x69\x6B\x74\x69\x3A") + c);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is logged as a warning instead of being rethrown, so Run
                        // still reaches the recheck and the scan below.
                        ctx.Warn(40, RalvaroRt.D("\x49\x6D\x7A\x61\x6C\x61\x79\xC4\xB1\x63\xC4\xB1\x20\x61\x72\x61\x63\x69\x20\x6E\x61\x20\x65\x6E\x20\x69\x6B\x69\x20\x6B\x65\x7A\x20\x63\x65\x76\x61\x70\x20\x76\x65\x72\x6D\x65\x64\x69\x6C\x65\x72\x20\x2D\x20\x64\x65\x76\x61\x6D\x20\x65\x64\x69\x6C\x69\x79\x6F\x72\x2E"));
                    }
                    catch (Exception ex)
                    {
                        ctx.Warn(40, RalvaroRt.D("\x49\x6D\x7A\x61\x6C\x61\x79\xC4\xB1\x63\xC4\xB1\x20\x61\x72\x61\x63\x69\x20\x61\x6C\x6E\x61\x6D\x61\x64\xC4\xB1\x3A\x20") + ex.Message);
                    }
                    // This check runs whatever happened above, and each remaining problem is
                    // logged as an error at progress 45.
                    bad = ImzalayiciTool.QuickCheck(out needsAdmin);
                    if (bad.Count == 0)
                        ctx.Ok(45, RalvaroRt.D("Ū6\"82>%Ŭ1Ţp>86&Ť&/Źi8*l%#9ű3h"));
                    else foreach (var b in bad) ctx.Error(45, RalvaroRt.D("Ū6\"82>%Ŭ1Ţjq") + b);
                }
                else
                {
                    ctx.Ok(20, RalvaroRt.D("Ū6\"82>%Ŭ1Ţp5ª-19>\"$-'o:(b+!;ŷ5j"));
                }
            }

            ctx.Info(50, RalvaroRt.D("\xC3\x5A\x19\x43\x86\x56\x00\x7F\x0D\x7E\x2F\x5F\x7A\x4D\x7F\x08\x58\x6E\x20\x65\x2D\x69\xCC\x91\x13\x46\x4C\x7C\x55\xC7\x31\x21\x22\x42\x62\x69\xC6\x63\x4E\x78\x7C\x39\x09\x51\x34\x2D\x4D\x2C\x7F\xC3\x25\x24\x78\x64\x76\x69\x79\x65\x0E\x44\x6E\x29\x64\x79\x65\xC5\x09\x7D\x30\x0B\x0D\x01\xC5\x23\x77\x77\x32\xC6\xBB\xC3\xC3"));
            // This stage runs in every case, even after signer failures. Its context is kept so
            // that Lines, Code and ReportPath can be read after Execute returns.
            var kit = ToolRegistry.Find(RalvaroRt.D("8:?5?1(4"));
            var kitCtx = new ToolContext(kit, new Dictionary<string, string> { { RalvaroRt.D("2><<8"), RalvaroRt.D("") } });
            ToolRunner.Execute(kit, kitCtx);
            // Only error lines starting with a fixed prefix are kept, with leading '!' and space
            // characters trimmed.
            var hatalar = kitCtx.Lines.Where(l => l.Level == Level.Error && l.Message.StartsWith(RalvaroRt.D("{zy"))).Select(l => l.Message.TrimStart('!', ' ')).ToList();
            // Success rests on the child context's Code alone, not on whether hatalar is empty.
            if (kitCtx.Code == 0)
            {
                ctx.Ok(90, RalvaroRt.D("\x53\x65\x6E\x61\x72\x79\x6F\xC2\x68\x45\x2D\x44\x65\x66\x74\x65\x72\x20\x64\x65\x73\x74\x65\x67\x69\x20\x61\xC3\xA7\xC4\xB1\x6C\x64\xC4\xB1\x20\x21\x20\x20\x8E\x65\x2D\x44\x65\x66\x74\x65\x72\x20\x26\x71\x5C\x47\x6E\x64\x65\x72\x69\x6D\x69\x6E\x69\x20\xE6\x68\x03\x6A\x51\x5F\x44\x69\x6D\x65\x20\x63\x61\x20\x62\x56\x78\x6E\x69\x32\x2D\x5D\x76\x44\x66\x78\x9A\x65\x27\x64\x61\x20\x74\x6B\x65\x7F\x47\xC6\x61\x63"));
            }
            else
            {
                // When no error line carries the prefix, every error line is reported unmodified,
                // so a failing scan still shows its errors.
                if (hatalar.Count == 0) { hatalar = kitCtx.Lines.Where(l => l.Level == Level.Error).Select(l => l.Message).ToList(); }
                foreach (var h in hatalar) ctx.Error(90, RalvaroRt.D("\x4B\x69\x74\x74\x65\x6E\x20\x6B\x61\x6C\x61\x6E\x20\x36\x2E\x36\x2E\x30\x3A\x20") + h);
                ctx.Info(90, RalvaroRt.D("\x52\x61\x70\x6F\x72\x3A\x20") + kitCtx.ReportPath);
            }
        }
    }
}
