using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ralvaro.Tools;
using Xunit;

namespace Ralvaro.Tests
{
    public class BaglantiTests
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "ralvaro-baglanti");

        private static ToolContext Run(Dictionary<string, string> args)
        {
            Tool tool = ToolRegistry.Find(RalvaroRt.D("8:?5?1(4"));
            var ctx = new ToolContext(tool, args);
            ToolRunner.Execute(tool, ctx);
            return ctx;
        }

        [Fact]
        public void ProbesLoopbackTargetsChecksOpenOnesAndReports()
        {
            var open = new TcpListener(IPAddress.Loopback, 7);
            open.Start();
            try
            {
                string file = Targets.File(Dir, Targets.Headers,
                    new[] { "1", "localhost", "127.0.0.1", "7", "açık", Targets.Fixed },
                    new[] { "2", "localhost", "127.0.0.1", "9", "kapalı", Targets.Fixed });
                ToolContext ctx = Run(Targets.Args(file));

                Assert.Equal(1, ctx.Code);
                Assert.Contains(ctx.Sections, s => s.Value.Contains("127.0.0.1" + RalvaroRt.D("`") + "7") && s.Value.Contains("TCP"));
                Assert.Contains("127.0.0.1", File.ReadAllText(ctx.ReportPath));
            }
            finally { open.Stop(); }
        }

        [Fact]
        public void WithoutTargetFileUsesTheBundledList()
        {
            var args = Targets.Args(string.Empty);
            ToolContext ctx = Run(args);
            Assert.Contains(ctx.Lines, l => l.Message.Contains("localhost") && l.Message.Contains("127.0.0.1"));
        }

        [Fact]
        public void TargetFileWithUnknownHeadersIsRefused()
        {
            string file = Targets.File(Dir, new[] { "Sunucu", "Kapı" }, new[] { "localhost", "7" });
            ToolContext ctx = Run(Targets.Args(file));
            Assert.Equal(1, ctx.Code);
            Assert.Contains(ctx.Lines, l => l.Level == Level.Error && l.Message.Contains("Sunucu"));
            Assert.Empty(ctx.Sections);
        }

        [Fact]
        public void ParseReadsQuotedFieldsAndWhatQWrites()
        {
            List<string[]> rows = BaglantiCsv.Parse("a;\"b;c\";\"d\r\ne\"\r\n\n\"say \"\"x\"\"\";;f\n", ';');
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "a", "b;c", "d\r\ne" }, rows[0]);
            Assert.Equal(new[] { "say \"x\"", "", "f" }, rows[1]);

            string[] fields = { "x,y", "\"q\"", "line\nbreak" };
            Assert.Equal(fields, BaglantiCsv.Parse(string.Join(",", fields.Select(BaglantiCsv.Q)), ',').Single());
        }

        [Fact]
        public void CheckTellsOpenFromRefusedServices()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ServiceResult open = BaglantiServis.Check("localhost", "127.0.0.1", port, string.Empty, string.Empty);
            listener.Stop();
            var web = new HttpListener();
            web.Prefixes.Add("http://*:" + port + "/");
            web.Start();
            web.BeginGetContext(ar => { HttpListenerContext c = web.EndGetContext(ar); c.Response.StatusCode = 404; c.Response.Close(); }, null);
            ServiceResult page = BaglantiServis.Check("localhost", "127.0.0.1", port, "http", "/durum");
            web.Close();

            ServiceResult tcp = BaglantiServis.Check("localhost", "127.0.0.1", port, string.Empty, string.Empty);
            ServiceResult http = BaglantiServis.Check("localhost", "127.0.0.1", port, "http", "/durum");
            Assert.Equal(RalvaroRt.D("\u0015\u0010"), open.State);
            Assert.Equal(RalvaroRt.D("\u0015\u0010"), page.State);
            Assert.Equal(404, page.HttpStatus);
            Assert.Equal(RalvaroRt.D(""), tcp.State);
            Assert.Equal("TCP", tcp.Protocol);
            Assert.Equal(RalvaroRt.D(""), http.State);
            Assert.Equal("HTTP", http.Protocol);
            Assert.Equal(0, http.HttpStatus);
        }
    }
}
