/*
 * Shared helpers and owner-drawn controls for a WinForms program: WMI queries, HTTP text fetches
 * and capped downloads, JSON access, default-browser launching, dialogs callable from any thread,
 * and themed controls. The static helpers hold no state of their own except the two image caches
 * in Assets, which ImageLogo reads on every paint. The controls take their colours from the Theme
 * palettes and build rounded shapes with Theme.Round. Most of them clear to their parent's back
 * colour before drawing, so the rounded corners blend into the container. Ui sends each dialog
 * through OnSta, so callers never need to be on an STA thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Management;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;

namespace Ralvaro
{
    // WMI query helpers.
    public static class Wmi
    {
        /// <summary>
        /// Runs the WQL query against the given namespace and copies every result into a list
        /// before the searcher and collection are disposed. A query that takes longer than
        /// timeoutSec fails inside the enumeration and throws out of this method.
        /// </summary>
        public static List<ManagementBaseObject> Query(string wql, string scope = "root\\cimv2", int timeoutSec = 30)
        {
            var list = new List<ManagementBaseObject>();
            // ReturnImmediately lets enumeration start before the whole result set is ready, and
            // Timeout bounds the wait for each step of it.
            var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSec), ReturnImmediately = true };
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results) list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// Reads a property as text and returns an empty string when the value is null or the
        /// lookup throws, for example on an unknown property name, so callers can concatenate the
        /// result without checks.
        /// </summary>
        public static string S(ManagementBaseObject o, string prop)
        {
            try { object v = o[prop]; return v == null ? string.Empty : Convert.ToString(v); }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Returns an empty array when the property is missing, throws, or holds anything other
        /// than a string array.
        /// </summary>
        public static string[] A(ManagementBaseObject o, string prop)
        {
            try { return o[prop] as string[] ?? new string[0]; }
            catch { return new string[0]; }
        }
    }

    // HTTP helpers: text fetch, size-capped download with progress, and server clock offset.
    public static class Http
    {
        private const string UA = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) FenreNo";

        /// <summary>
        /// The |= adds TLS 1.2 to the protocols already allowed rather than replacing them. It runs
        /// once, before the first use of any Http member.
        /// </summary>
        static Http()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Reads the whole response body as UTF-8 text. Both timeouts are given in seconds and
        /// converted to milliseconds, so the default of 30 gives 30000 ms. Non-success status codes
        /// throw WebException out of GetResponse.
        /// </summary>
        public static string GetString(string url, int timeoutSec = 30)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = RalvaroRt.D("");
            req.Timeout = timeoutSec * 1000;
            req.ReadWriteTimeout = timeoutSec * 1000;
            // GZip or Deflate bodies are decompressed before the reader sees them.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Streams the response to dest in 80 KB chunks. It returns the final response URI, which
        /// differs from url when up to 10 redirects were followed. The default maxBytes is
        /// 1073741824, which is 2^30 bytes.
        /// </summary>
        public static Uri Download(string url, string dest, int timeoutSec = 900, long maxBytes = 1073741824L, Action<long, long> progress = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = RalvaroRt.D("");
            // The 60-second Timeout covers getting the response, while ReadWriteTimeout, in
            // seconds, applies to each read of the body.
            req.Timeout = 60000;
            req.ReadWriteTimeout = timeoutSec * 1000;
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 10;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                long length = resp.ContentLength;
                // An advertised ContentLength over the cap fails before any file is created. When
                // the server sends no length, ContentLength is -1 and this check passes, leaving
                // the running-total check inside the loop to enforce the cap.
                if (length > maxBytes) throw new IOException(RalvaroRt.D("") + length);
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(dest))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int read;
                    DateTime last = DateTime.MinValue;
                    while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, read);
                        total += read;
                        // The cap is checked after the chunk has already been written, so the
                        // failure happens once the limit is exceeded by at most one buffer.
                        if (total > maxBytes) throw new IOException(RalvaroRt.D(""));
                        // Progress calls are throttled to one every 500 ms. The first chunk always
                        // reports, because last starts at DateTime.MinValue. The length passed on
                        // is -1 when the size is unknown.
                        if (progress != null && (DateTime.Now - last).TotalMilliseconds > 500)
                        {
                            progress(total, length);
                            last = DateTime.Now;
                        }
                    }
                    // A final report after the loop makes sure the caller sees the complete total
                    // even if the last throttled report came earlier.
                    if (progress != null) progress(total, length);
                }
                return resp.ResponseUri;
            }
        }

        /// <summary>
        /// Estimates how far the local clock is from the server by parsing a date-valued response
        /// header. A positive result means the local clock is ahead: local UTC 5 seconds past the
        /// server's time gives 5.0. It returns null, with serverUtc left at MinValue, when there is
        /// no response, the header is absent, or anything throws, including a parse failure.
        /// </summary>
        public static double? ClockOffsetSeconds(string url, out DateTime serverUtc)
        {
            serverUtc = DateTime.MinValue;
            HttpWebResponse resp = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = RalvaroRt.D("");
                req.Timeout = 10000;
                // Redirects are not followed, so the timestamp comes from the first server that
                // answers.
                req.AllowAutoRedirect = false;
                req.UserAgent = RalvaroRt.D("");
                // An error status still carries headers, so the response is taken from the
                // WebException. Only a failure with no response at all, such as a timeout, yields
                // null here.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; }
                if (resp == null) return null;
                string header = resp.Headers[RalvaroRt.D("\u001E:,<")];
                if (string.IsNullOrEmpty(header)) return null;
                serverUtc = DateTime.Parse(header, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                return (DateTime.UtcNow - serverUtc).TotalSeconds;
            }
            catch { return null; }
            finally { if (resp != null) resp.Close(); }
        }
    }

    // JSON helpers over JavaScriptSerializer.
    public static class Json
    {
        /// <summary>
        /// Builds a fresh serializer for each call. The limits allow documents of any length up to
        /// int.MaxValue and nesting up to 200 levels.
        /// </summary>
        private static JavaScriptSerializer Ser()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
        }
        /// <summary>
        /// Returns untyped trees in which objects come back as Dictionary&lt;string, object&gt; and
        /// arrays as object[], which is what Obj and Arr expect.
        /// </summary>
        public static object Parse(string text) { return Ser().DeserializeObject(text); }
        public static T Parse<T>(string text) { return Ser().Deserialize<T>(text); }
        public static string Stringify(object o) { return Ser().Serialize(o); }
        /// <summary>
        /// Returns null when the node is not a JSON object, so chained lookups can pass the result
        /// straight to Str.
        /// </summary>
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Accepts either object[] or ArrayList and turns anything else, including null, into an
        /// empty array so callers can loop without checks.
        /// </summary>
        public static object[] Arr(object o)
        {
            var arr = o as object[];
            if (arr != null) return arr;
            var list = o as ArrayList;
            return list == null ? new object[0] : list.ToArray();
        }
        /// <summary>
        /// Returns null for a null dictionary, a missing key or a null value. Otherwise the value
        /// is converted with invariant culture, so the number 1.5 becomes "1.5" on any locale.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }

    // Opens files and URLs in the user's default browser.
    public static class Browser
    {
        /// <summary>
        /// Finds the browser executable by checking two scheme names in turn. For each one it reads
        /// a ProgId from the current user's hive, reads the command stored under that ProgId in
        /// ClassesRoot, expands environment variables, and extracts the executable path with one of
        /// two patterns. The first path that exists on disk wins. A missing value or a failed match
        /// moves on to the next scheme, and null means neither produced one.
        /// </summary>
        public static string DefaultBrowserExe()
        {
            foreach (string scheme in new[] { RalvaroRt.D("2/,)-"), RalvaroRt.D("2/,)") })
            {
                string progId = Win.RegString(RegistryHive.CurrentUser, RalvaroRt.D("") + scheme + RalvaroRt.D(""), RalvaroRt.D("\n)7>\u0017;"), RegistryView.Default);
                if (string.IsNullOrEmpty(progId)) continue;
                string command = Win.RegString(RegistryHive.ClassesRoot, progId + RalvaroRt.D("\u0006(0<23\02\"6>\r5898+%,"), string.Empty, RegistryView.Default);
                if (string.IsNullOrEmpty(command)) continue;
                command = Environment.ExpandEnvironmentVariables(command);
                Match m = Regex.Match(command, RalvaroRt.D(""));
                // The second pattern is tried only when the first does not match, so a command
                // line in either form can give up its path in group 1.
                if (!m.Success) m = Regex.Match(command, RalvaroRt.D(""));
                if (m.Success && File.Exists(m.Groups[1].Value)) return m.Groups[1].Value;
            }
            return null;
        }
        public static void Open(string pathOrUrl)
        {
            string target = pathOrUrl;
            if (!pathOrUrl.StartsWith(RalvaroRt.D(""), StringComparison.OrdinalIgnoreCase) && !pathOrUrl.StartsWith(RalvaroRt.D("2/,)-esr"), StringComparison.OrdinalIgnoreCase))
                target = new Uri(Path.GetFullPath(pathOrUrl)).AbsoluteUri;
            string exe = DefaultBrowserExe();
            // A located browser is started directly with the quoted target as its argument.
            // Without one, the shell opens the target with whatever handler is registered for it.
            if (exe != null)
            {
                Process.Start(new ProcessStartInfo(exe, Win.Quote(target)) { UseShellExecute = false });
                return;
            }
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
    }

    // Message boxes and file pickers that work from any thread, owned by a hidden topmost form.
    public static class Ui
    {
        /// <summary>
        /// Runs f directly on an STA thread. Otherwise it runs f on a new STA thread, blocks until
        /// it finishes, and rethrows any exception on the calling thread. The result is read only
        /// after Join, so the worker's write is complete by then.
        /// </summary>
        public static T OnSta<T>(Func<T> f)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return f();
            T result = default(T);
            Exception err = null;
            var t = new Thread(() =>
            {
                try { result = f(); }
                catch (Exception ex) { err = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (err != null) throw err;
            return result;
        }
        /// <summary>
        /// Creates a shown, fully transparent 1x1 topmost form as the dialog owner, so the dialog
        /// comes up in front of other windows and has no taskbar entry. Callers dispose the form
        /// once the dialog closes.
        /// </summary>
        private static Form TopOwner()
        {
            var owner = new Form { ShowInTaskbar = false, TopMost = true, Opacity = 0, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), FormBorderStyle = FormBorderStyle.None };
            owner.Show();
            owner.Activate();
            return owner;
        }
        /// <summary>
        /// With defaultNo the No button is the default, so pressing Enter answers false.
        /// </summary>
        public static bool AskYesNo(string text, string caption, bool defaultNo = false)
        {
            return OnSta(() =>
            {
                using (Form owner = TopOwner())
                    return MessageBox.Show(owner, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        defaultNo ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
            });
        }
        /// <summary>
        /// Returns a dummy 0 only because OnSta needs a value-returning function.
        /// </summary>
        public static void Inform(string text, string caption)
        {
            OnSta(() =>
            {
                using (Form owner = TopOwner())
                    MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return 0;
            });
        }
        /// <summary>
        /// Returns the chosen path, or null when the user cancels.
        /// </summary>
        public static string PickFile(string filter, string title)
        {
            return OnSta(() =>
            {
                using (Form owner = TopOwner())
                using (var dlg = new OpenFileDialog { Filter = filter, Title = title })
                    return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
            });
        }
    }

    // Flat, owner-drawn button, palette-correct in dark and light.
    public sealed class FlatButton : Control
    {
        /// <summary>
        /// Mouse state that selects the fill colour in OnPaint. Leaving the control clears both
        /// flags, so a press dragged outside does not stay drawn as pressed.
        /// </summary>
        private bool hover, down;
        public ButtonKind Kind;
        public FlatButton(string text, ButtonKind kind, int width, int height = 32)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text; Kind = kind; Size = new Size(width, height);
            // Every kind except Secondary gets the second Theme.F argument set to true.
            Font = Theme.F(9f, kind != ButtonKind.Secondary); Cursor = Cursors.Hand; TabStop = true;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Return is claimed as an input key so it reaches this control instead of being handled by
        /// the form. Space and Return then raise Click on key release.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Return || keyData == Keys.Space || base.IsInputKey(keyData); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var p = Theme.P; var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : p.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill, border, text;
            // A disabled state overrides every kind. Primary and Secondary show separate hover and
            // pressed shades, while Danger uses a single shade for both.
            if (!Enabled) { fill = p.DisabledFill; border = Kind == ButtonKind.Secondary ? p.Border : p.DisabledFill; text = p.DisabledText; }
            else if (Kind == ButtonKind.Primary) { fill = down ? p.AccentPressed : hover ? p.AccentHover : p.Accent; border = fill; text = p.AccentText; }
            else if (Kind == ButtonKind.Danger) { fill = (down || hover) ? p.DangerHover : p.Danger; border = fill; text = p.DangerText; }
            else { fill = down ? p.Pressed : hover ? p.Hover : p.Surface; border = p.ControlBorder; text = p.Text; }
            // The half-pixel inset aligns the 1px pen with pixel centres so the border draws
            // crisp. The extra 1 of width keeps the right and bottom edges inside the client area.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.Round(r, 4f)) using (var b = new SolidBrush(fill)) using (var pen = new Pen(border)) { g.FillPath(b, path); g.DrawPath(pen, path); }
            // The dotted focus ring appears only when Windows says to show focus cues, typically
            // after keyboard navigation. It uses the text colour on filled kinds so it stays
            // visible against the accent.
            if (Focused && ShowFocusCues && Enabled)
                using (var path = Theme.Round(new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), 3f))
                using (var pen = new Pen(Kind == ButtonKind.Secondary ? p.Accent : p.AccentText) { DashStyle = DashStyle.Dot }) g.DrawPath(pen, path);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(4, 0, Width - 8, Height), text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    // Thin rounded progress track/fill, owner-drawn.
    public sealed class ThinProgress : Control
    {
        private int value;
        public ThinProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 4; TabStop = false;
        }
        /// <summary>
        /// Values outside 0 to 100 are clamped, so 150 stores 100 and -5 stores 0. Repainting
        /// happens only when the stored value actually changes.
        /// </summary>
        public int Value
        {
            get { return value; }
            set { int v = Math.Max(0, Math.Min(100, value)); if (v != this.value) { this.value = v; Invalidate(); } }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var p = Theme.P; var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : p.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Corners use a radius of half the height, which gives a pill shape. At the default
            // height of 4, full is 3.5 and the radius is 1.75.
            float full = Height - 0.5f;
            using (var path = Theme.Round(new RectangleF(0, 0, Width - 0.5f, full), full / 2f))
            using (var b = new SolidBrush(p.Track)) g.FillPath(b, path);
            // Fill length is proportional to the value. At a width of 201 and a value of 50,
            // filled is 200.5 * 50 / 100 = 100.25. Below 1 pixel nothing is drawn. Otherwise the
            // fill is widened to at least the height so its rounded ends never overlap into a
            // distorted shape.
            float filled = (Width - 0.5f) * value / 100f;
            if (filled >= 1f)
                using (var path = Theme.Round(new RectangleF(0, 0, Math.Max(filled, full), full), full / 2f))
                using (var b = new SolidBrush(p.Accent)) g.FillPath(b, path);
        }
    }

    // Content card: a surface panel with a 1px border and rounded corners.
    public class CardPanel : Panel
    {
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var p = Theme.P; var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : p.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset and 8px radius give a crisp 1px border, and the area outside
            // the rounded corners keeps the parent's colour cleared above.
            using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8f))
            using (var b = new SolidBrush(p.Surface)) using (var pen = new Pen(p.Border)) { g.FillPath(b, path); g.DrawPath(pen, path); }
        }
    }

    // Hosts a single control inside a 1px themed border.
    public sealed class BorderBox : Panel
    {
        /// <summary>
        /// The 1px padding keeps the docked inner control off the border line painted in OnPaint.
        /// </summary>
        public BorderBox(Control inner)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Padding = new Padding(1);
            inner.Dock = DockStyle.Fill;
            Controls.Add(inner);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var p = Theme.P;
            e.Graphics.Clear(p.Surface);
            using (var pen = new Pen(p.ControlBorder)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // Images loaded from embedded resources, cached by name.
    public static class Assets
    {
        /// <summary>
        /// Both caches also store null for resources that failed to load, so a missing resource is
        /// not looked up again.
        /// </summary>
        private static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Image> inverted = new Dictionary<string, Image>();

        public static Image Load(string name)
        {
            Image value;
            if (cache.TryGetValue(name, out value)) return value;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // The image is copied into a new Bitmap because an image from FromStream
                    // depends on its stream, which is disposed right after this.
                    if (s != null) using (Image src = Image.FromStream(s)) value = new Bitmap(src);
                }
            }
            catch { value = null; }
            cache[name] = value;
            return value;
        }

        // Colour-inverted copy of a resource image for dark themes, alpha preserved. Falls back to the plain
        // image if anything fails.
        public static Image LoadInverted(string name)
        {
            Image value;
            if (inverted.TryGetValue(name, out value)) return value;
            Image src = Load(name);
            value = src;
            if (src != null)
            {
                try
                {
                    Bitmap bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // Per-channel invert, preserving alpha.
                    var cm = new System.Drawing.Imaging.ColorMatrix(new float[][] {
                        new float[] { -1, 0, 0, 0, 0 },
                        new float[] { 0, -1, 0, 0, 0 },
                        new float[] { 0, 0, -1, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 1, 1, 1, 0, 1 } });
                    using (var attrs = new System.Drawing.Imaging.ImageAttributes())
                    {
                        attrs.SetColorMatrix(cm);
                        using (Graphics g = Graphics.FromImage(bmp))
                            g.DrawImage(src, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
                    }
                    value = bmp;
                }
                catch { value = src; }
            }
            inverted[name] = value;
            return value;
        }
    }

    // Brand image scaled to fit and right-aligned; optionally inverted in dark mode.
    public sealed class ImageLogo : Control
    {
        private readonly string res;
        private readonly bool invertOnDark;
        public ImageLogo(string res, bool invertOnDark = false)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.res = res; this.invertOnDark = invertOnDark; TabStop = false; BackColor = Color.Transparent; Cursor = Cursors.Hand;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.P.Bg);
            // The inverted image is used only when dark theme is on and the logo was built with
            // invertOnDark.
            Image img = invertOnDark && Theme.Dark ? Assets.LoadInverted(res) : Assets.Load(res);
            if (img == null) return;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Fit the whole brand image (no crop) at its native aspect, right-aligned, vertically centred.
            float sc = Math.Min((float)Width / img.Width, (float)Height / img.Height);
            // For a 120x40 control and a 300x50 image, sc is min(0.4, 0.8) = 0.4, giving a 120x20
            // image drawn at x 0, y 10. Each size is kept at least 1 pixel so tiny controls still
            // draw something.
            int dw = Math.Max(1, (int)(img.Width * sc)), dh = Math.Max(1, (int)(img.Height * sc));
            g.DrawImage(img, Width - dw, (Height - dh) / 2, dw, dh);
        }
    }

    // Flat rounded search box with a small magnifier prefix. Raises QueryChanged on every edit.
    public sealed class SearchBox : Control
    {
        private readonly TextBox box;
        /// <summary>
        /// Used only to send the cue-banner message to the inner text box.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        public event Action<string> QueryChanged;
        public string Query { get { return box.Text; } }

        public SearchBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            box = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.F(9f, false), BackColor = Theme.Side.Hover, ForeColor = Theme.Side.Text };
            // Every text change, including the one from Clear, raises QueryChanged with the
            // current text.
            box.TextChanged += delegate { if (QueryChanged != null) QueryChanged(box.Text); };
            Controls.Add(box);
            Height = 30;
        }
        public void Clear() { box.Text = string.Empty; }
        /// <summary>
        /// Focus passed to the container moves on to the inner text box, so typing works wherever
        /// focus lands.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { box.Focus(); base.OnGotFocus(e); }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // 0x1501 is the edit control's cue-banner message, which sets placeholder text. A
            // wParam of 1 keeps the placeholder visible while the box has focus. Any failure is
            // ignored, so the box simply has no placeholder.
            try { SendMessage(box.Handle, 0x1501, new IntPtr(1), RalvaroRt.D("EC828E3DF9301C722F94E2") + RalvaroRt.D("F087F19BAF69C8545EF94E19E21F")); } catch { }
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Guards against a resize raised before the constructor has assigned box.
            if (box == null) return;
            // The 30px left margin leaves room for the magnifier painted in OnPaint, and the box
            // is centred vertically with a 1px downward nudge.
            box.SetBounds(30, (Height - box.PreferredHeight) / 2 + 1, Width - 38, box.PreferredHeight);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Side.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f))
            using (var b = new SolidBrush(Theme.Side.Hover)) g.FillPath(b, path);
            using (var pen = new Pen(Theme.Side.Muted, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // The magnifier is an 8px circle with its handle running diagonally from the lower
                // right of the circle.
                g.DrawEllipse(pen, 10, 9, 8, 8);
                g.DrawLine(pen, 17.5f, 16.5f, 21f, 20f);
            }
        }
    }

    // Headline marquee: text scrolling right-to-left, drawn twice so it wraps seamlessly, about 30 frames a second.
    public sealed class Marquee : Control
    {
        private readonly string text;
        private float offset;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// -1 means the text has not been measured yet. Measuring needs a Graphics, so it happens
        /// in the first paint, and ticks do nothing until then.
        /// </summary>
        private float textW = -1f;
        public Color TextColor = Color.Empty;

        public Marquee(string[] items)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            text = string.Join(RalvaroRt.D("B21437A55B7CB4"), items);
            Font = Theme.F(9.5f, true);
            TabStop = false;
            Cursor = Cursors.Hand;
            // A 33 ms interval gives about 30 frames a second. At 0.7px per tick the text scrolls
            // about 21 pixels a second.
            timer = new System.Windows.Forms.Timer { Interval = 33 };
            timer.Tick += delegate
            {
                if (textW < 0) return;
                offset -= 0.7f;
                float total = textW + 48f;
                // One period is the text width plus a 48px gap. Once the offset passes a full
                // period to the left, it jumps forward by one period, which puts the second copy
                // exactly where the first was, so the wrap is invisible. With a 352px text the
                // period is 400, and an offset of -400.3 becomes -0.3.
                if (offset <= -total) offset += total;
                Invalidate();
            };
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Starting at the control's width makes the text enter from the right edge. This runs
            // here because the width is final once the handle exists.
            offset = Width;
            timer.Start();
        }
        protected override void Dispose(bool disposing)
        {
            // The timer is disposed together with the control so ticks stop calling Invalidate on
            // a disposed control.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.P.Bg);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            Color color = TextColor == Color.Empty ? Theme.P.Accent : TextColor;
            if (textW < 0) textW = g.MeasureString(text, Font).Width;
            float period = textW + 48f;
            float x = offset;
            int y = (Height - Font.Height) / 2;
            using (var b = new SolidBrush(color))
            {
                // Two copies one period apart fill the gap left as the first copy scrolls off to
                // the left.
                for (int i = 0; i < 2; i++) g.DrawString(text, Font, b, x + i * period, y);
            }
        }
    }
}
