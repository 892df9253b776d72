/*
 * Runs XmlViewTool on XML files written under a shared temp folder and checks the page it renders.
 * A document naming a stylesheet is transformed with the same-named file from the local sheets
 * folder, and one without a stylesheet is shown as escaped text. A missing file, an include
 * leaving that folder or a DTD ends in error with no page.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Ralvaro.Tests
{
    public class XmlViewTests
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "ralvaro-xml");
        private static readonly string Sheets = Path.Combine(Dir, "sayfalar");
        /// <summary>
        /// {0} lets a test add top-level elements, such as an xsl:include, before the single
        /// template, which writes the defter/ad text into an h1.
        /// </summary>
        private const string Sheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">{0}"
            + "<xsl:template match=\"/\"><html><body><h1>Defter: <xsl:value-of select=\"defter/ad\"/></h1></body></html></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Names may carry a "sayfalar/" prefix, so files land in Dir or in the sheets folder;
        /// creating Sheets also creates Dir.
        /// </summary>
        private static string Write(string name, string text)
        {
            Directory.CreateDirectory(Sheets);
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static ToolContext View(string file)
        {
            Tool tool = ToolRegistry.Find("XmlViewTool");
            var ctx = new ToolContext(tool, new Dictionary<string, string> { { RalvaroRt.D("\"64"), file }, { RalvaroRt.D("\"(4-\u001A6."), Sheets } });
            ToolRunner.Execute(tool, ctx);
            return ctx;
        }

        private static string Page(ToolContext ctx)
        {
            // The page lies in the run's log folder, named from the tool's report prefix and the
            // run's Stamp.
            return Path.Combine(ctx.LogDir, ctx.Tool.ReportPrefix + RalvaroRt.D("\u0005") + ctx.Stamp + RalvaroRt.D(""));
        }

        [Fact]
        public void DocumentIsShownThroughItsLocalStylesheetOrAsText()
        {
            Write("sayfalar/defter.xsl", string.Format(Sheet, string.Empty));
            // The href points at a remote URL, yet the output of defter.xsl from Sheets is
            // expected, so the stylesheet is found by its file name in that folder.
            ToolContext styled = View(Write("a.xml", "<?xml-stylesheet type=\"text/xsl\" href=\"https://uzak.example/x/y/defter.xsl\"?><defter><ad>Ocak</ad></defter>"));
            Assert.NotEqual(1, styled.Code);
            Assert.Contains("<h1>Defter: Ocak</h1>", File.ReadAllText(Page(styled)));
            Assert.Contains(styled.Sections, s => s.Value.Contains(new System.Uri(Page(styled)).AbsoluteUri));

            ToolContext plain = View(Write("b.xml", "<defter xmlns=\"urn:ornek\"><ad>Şubat &amp; Mart</ad></defter>"));
            Assert.NotEqual(1, plain.Code);
            string page = File.ReadAllText(Page(plain));
            Assert.Contains("<pre>&lt;defter xmlns=&quot;urn:ornek&quot;&gt;", page);
            // Markup is escaped once, so the source's &amp; shows as &amp;amp; and Ş as the
            // reference &#350;.
            Assert.Contains("&lt;ad&gt;&#350;ubat &amp;amp; Mart&lt;/ad&gt;", page);
        }

        [Fact]
        public void MissingFileEndsInErrorWithoutPage()
        {
            ToolContext ctx = View(Path.Combine(Dir, "yok.xml"));
            Assert.Equal(1, ctx.Code);
            Assert.False(File.Exists(Page(ctx)));
        }

        [Fact]
        public void IncludeOutsideTheFolderAndDtdAreRefused()
        {
            Write("disari.xsl", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"/>");
            Write("sayfalar/kacak.xsl", string.Format(Sheet, "<xsl:include href=\"../disari.xsl\"/>"));
            ToolContext include = View(Write("c.xml", "<?xml-stylesheet type=\"text/xsl\" href=\"kacak.xsl\"?><defter><ad>Nisan</ad></defter>"));
            Assert.Equal(1, include.Code);
            // kacak.xsl sits in Sheets but includes ../disari.xsl from the parent folder, and that
            // include must stop the run with code 1 before any page is written.
            Assert.False(File.Exists(Page(include)));

            ToolContext dtd = View(Write("d.xml", "<!DOCTYPE defter [<!ENTITY e \"x\">]><defter xmlns=\"urn:ornek\"><ad>&e;</ad></defter>"));
            Assert.Equal(1, dtd.Code);
            Assert.Contains(dtd.Lines, l => l.Level == Level.Error && l.Message.Contains("DTD"));
        }
    }
}
