/*
 * Renders a chosen XML file to an HTML file in the log directory and opens it in a browser. Run
 * reads the stylesheet reference from the XML through XmlViewHelpers. It then applies either that
 * stylesheet from a local directory or a built-in invoice stylesheet with XslCompiledTransform,
 * and when neither applies it writes a plain text view of the XML instead. Any failure deletes the
 * partial output and ends the run with an error. XmlLocalXsltResolver limits the files a local
 * stylesheet can load to the stylesheet directory.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Ralvaro.Tools
{
    [ToolInfo(ToolGroup.Hidden, 50)]
    public sealed class XmlViewTool : Tool
    {
        private const string DefterNs = "http://www.edefter.gov.tr";
        private const string InvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";

        public override string Id { get { return RalvaroRt.D(""); } }
        public override string Name { get { return RalvaroRt.D(""); } }
        public override string ReportPrefix { get { return RalvaroRt.D(""); } }
        public override string Detail { get { return RalvaroRt.D(""); } }

        public override void Run(ToolContext ctx)
        {
            string path = ctx.Param(RalvaroRt.D("\"64"), string.Empty);
            string sheetDir = ctx.Param(RalvaroRt.D("\"(4-\u001A6."), RalvaroRt.D(""));
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Ui.PickFile(RalvaroRt.D(""), RalvaroRt.D(""));
                if (string.IsNullOrEmpty(path)) { ctx.Warn(5, RalvaroRt.D("")); return; }
            }
            // Trims whitespace first, then double quotes, so a quoted path such as "C:\a.xml"
            // becomes C:\a.xml.
            path = path.Trim().Trim(new char[] { '"' });
            string outputHtml = Path.Combine(ctx.LogDir, ReportPrefix + RalvaroRt.D("\u0005") + ctx.Stamp + RalvaroRt.D(""));

            try
            {
                ctx.Info(5, RalvaroRt.D("") + path);
                // A missing file is thrown rather than reported here, so it goes through the same
                // catch that cleans up and reports errors.
                if (!File.Exists(path)) { throw new FileNotFoundException(RalvaroRt.D("") + path); }
                path = Path.GetFullPath(path);
                // Size is shown in whole kilobytes by integer division, e.g. 1536 bytes shows as
                // 1; any error while reading the size is ignored.
                try { ctx.Info(6, RalvaroRt.D("\u001E4+ ?\u007F>2+&$$lw") + (new FileInfo(path).Length / 1024L) + RalvaroRt.D("z\u0010\u001A")); } catch { }
                var sheet = XmlViewHelpers.ReadStylesheetInfo(path);
                ctx.Info(20, RalvaroRt.D("") + sheet.Name + RalvaroRt.D("a{\0\n\u0012\u000B|5 66kv") + sheet.Href);
                bool hasLocalSheet = sheet.Namespace == RalvaroRt.D("");
                bool invoiceNeedsSchema = sheet.Name == RalvaroRt.D("\u00135.67<9") && sheet.Namespace == RalvaroRt.D("");
                byte[] invoiceSheet = null;
                // The invoice stylesheet is fetched from the XML file itself; a null result stops
                // the run through the catch below.
                if (invoiceNeedsSchema) { ctx.Info(30, RalvaroRt.D("")); invoiceSheet = XmlViewHelpers.InvoiceStylesheet(path); if (invoiceSheet == null) throw new InvalidOperationException(RalvaroRt.D("")); }
                if (hasLocalSheet || invoiceNeedsSchema)
                {
                    string sheetPath = null;
                    if (hasLocalSheet) { sheetPath = XmlViewHelpers.StylesheetPath(sheetDir, sheet.Href); ctx.Info(35, RalvaroRt.D("") + sheetPath); }
                    else ctx.Info(35, RalvaroRt.D(""));
                    var xslt = new XslCompiledTransform();
                    // Passing false twice turns off the XSLT document() function and embedded
                    // script blocks.
                    var settings = new XsltSettings(false, false);
                    if (hasLocalSheet)
                    {
                        // The local stylesheet is loaded with a resolver rooted at the stylesheet
                        // directory, so its imports and includes resolve only inside it; the
                        // invoice stylesheet gets a null resolver and cannot load other files.
                        using (var reader = XmlReader.Create(sheetPath, XmlViewHelpers.SecureSettings()))
                            xslt.Load(reader, settings, new XmlLocalXsltResolver(sheetDir));
                    }
                    else
                    {
                        using (var stream = new MemoryStream(invoiceSheet))
                        using (var reader = XmlReader.Create(stream, XmlViewHelpers.SecureSettings()))
                            xslt.Load(reader, settings, null);
                    }
                    // The compiled OutputSettings are read-only, so a clone is changed to write
                    // UTF-8 without a byte order mark.
                    XmlWriterSettings outputSettings = xslt.OutputSettings.Clone();
                    outputSettings.Encoding = new UTF8Encoding(false);

                    ctx.Info(60, RalvaroRt.D(""));
                    using (var reader = XmlReader.Create(path, XmlViewHelpers.SecureSettings()))
                    using (var writer = XmlWriter.Create(outputHtml, outputSettings))
                        xslt.Transform(reader, null, writer, null);

                    // A transform that writes zero bytes counts as a failure, so it is deleted and
                    // reported like any other error.
                    if (new FileInfo(outputHtml).Length == 0) { throw new InvalidOperationException(RalvaroRt.D("")); }
                    ctx.Ok(95, RalvaroRt.D(""));
                }
                else
                {
                    XmlViewHelpers.WriteXmlTextPage(path, outputHtml, RalvaroRt.D(""));
                    ctx.Ok(95, RalvaroRt.D(""));
                }
            }
            catch (Exception ex)
            {
                // Deletes the partial output, ignoring any delete error, then reports the
                // innermost exception message and returns before the link section and the browser
                // step.
                try { if (File.Exists(outputHtml)) { File.Delete(outputHtml); } } catch { }
                ctx.Error(100, RalvaroRt.D("") + ex.GetBaseException().Message);
                ctx.Info(100, RalvaroRt.D(""));
                return;
            }

            // The link target is the file's absolute file URI and the visible text is its local
            // path, both HTML-encoded.
            ctx.AddSection(RalvaroRt.D(""),
                RalvaroRt.D("f+fe?\u007F4/75ms") + Report.Enc(new Uri(outputHtml).AbsoluteUri) + RalvaroRt.D("xe") + Report.Enc(outputHtml) + RalvaroRt.D(""));
            ctx.Info(100, RalvaroRt.D("") + outputHtml);
            // A browser that fails to open is only a warning, since the HTML file and its link
            // already exist.
            try { Browser.Open(outputHtml); }
            catch (Exception ex) { ctx.Warn(100, RalvaroRt.D("") + ex.Message); }
        }
    }

    /// <summary>
    /// Resolves stylesheet imports and includes only to local files inside one root directory, and
    /// throws XmlException for anything else.
    /// </summary>
    internal sealed class XmlLocalXsltResolver : XmlUrlResolver
    {
        private readonly string root;
        public XmlLocalXsltResolver(string directory)
        {
            // A single trailing separator is forced on the root, so the prefix test below rejects
            // sibling folders, e.g. root C:\sheets\ does not match C:\sheetsX\a.xsl.
            root = Path.GetFullPath(directory).TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar;
        }
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // Null, non-file and UNC URIs are rejected before any path is built.
            if (absoluteUri == null || !absoluteUri.IsFile || absoluteUri.IsUnc) throw new XmlException(RalvaroRt.D(""));
            string path = Path.GetFullPath(absoluteUri.LocalPath);
            // The path is normalized first, so .. segments cannot escape the root; the comparison
            // ignores case.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new XmlException(RalvaroRt.D(""));
            return File.OpenRead(path);
        }
    }
}
