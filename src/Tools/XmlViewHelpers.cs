using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Ralvaro.Tools
{
    // What XmlViewTool needs around the transform: the stylesheet a document names or embeds, safe reader settings, the text page.
    public static class XmlViewHelpers
    {
        public sealed class StylesheetInfo
        {
            public string Name;
            public string Namespace;
            public string Href;
        }

        public static XmlReaderSettings SecureSettings()
        {
            return new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        }

        public static StylesheetInfo ReadStylesheetInfo(string path)
        {
            var info = new StylesheetInfo();
            using (XmlReader reader = XmlReader.Create(path, SecureSettings()))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.ProcessingInstruction && reader.Name == "xml-stylesheet" && info.Href == null)
                    {
                        Match m = Regex.Match(reader.Value, "href\\s*=\\s*([\"'])(.*?)\\1");
                        if (m.Success) info.Href = m.Groups[2].Value;
                    }
                    else if (reader.NodeType == XmlNodeType.Element)
                    {
                        info.Name = reader.LocalName;
                        info.Namespace = reader.NamespaceURI;
                        break;
                    }
                }
            }
            return info;
        }

        public static byte[] InvoiceStylesheet(string path)
        {
            using (XmlReader reader = XmlReader.Create(path, SecureSettings()))
            {
                while (reader.ReadToFollowing("EmbeddedDocumentBinaryObject", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"))
                {
                    string name = reader.GetAttribute("filename") ?? string.Empty;
                    if (name.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".xsl", StringComparison.OrdinalIgnoreCase))
                        return Convert.FromBase64String(reader.ReadElementContentAsString());
                }
            }
            return null;
        }

        public static string StylesheetPath(string dir, string href)
        {
            return Path.Combine(Path.GetFullPath(dir), Path.GetFileName(href.Replace('\\', '/')));
        }

        public static void WriteXmlTextPage(string xmlPath, string htmlPath, string title)
        {
            var doc = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(xmlPath, SecureSettings())) doc.Load(reader);
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) doc.Save(writer);
            File.WriteAllText(htmlPath, "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title)
                + "</title></head><body><pre>" + WebUtility.HtmlEncode(text.ToString()) + "</pre></body></html>", new UTF8Encoding(false));
        }
    }
}
