using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ralvaro
{
    // The main window: the tools in a searchable side bar, the selected tool's card, its progress and log.
    public sealed class MainForm : Form
    {
        private static readonly string[] GroupNames = { "Genel", "Kart", "e-Dönüşüm", "XML", "Diğer" };
        public readonly SearchBox Search = new SearchBox { Dock = DockStyle.Top };
        private readonly FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Side.Bg };
        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 34, Font = Theme.F(14f, true), ForeColor = Theme.P.Text, BackColor = Theme.P.Surface };
        private readonly Label detail = new Label { Dock = DockStyle.Fill, Font = Theme.F(9f, false), ForeColor = Theme.P.Muted, BackColor = Theme.P.Surface };
        private readonly FlatButton run = new FlatButton("Çalıştır", ButtonKind.Primary, 130);
        private readonly FlatButton cancel = new FlatButton("İptal", ButtonKind.Danger, 100) { Enabled = false };
        private readonly FlatButton report = new FlatButton("Raporu aç", ButtonKind.Secondary, 110) { Enabled = false };
        private readonly ThinProgress progress = new ThinProgress { Dock = DockStyle.Top };
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = Theme.P.Surface, ForeColor = Theme.P.Text };
        private readonly List<Tool> visible = ToolRegistry.All.Where(t => t.Info.Group != ToolGroup.Hidden).ToList();
        private Tool selected;
        private CancellationTokenSource cts;
        private string lastReport;

        public MainForm()
        {
            Text = AppInfo.Title + " " + AppInfo.Version;
            Size = new Size(1100, 720);
            BackColor = Theme.P.Bg;
            Font = Theme.F(9f, false);

            var card = new CardPanel { Dock = DockStyle.Top, Height = 170, Padding = new Padding(16) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, BackColor = Theme.P.Surface };
            buttons.Controls.AddRange(new Control[] { run, cancel, report });
            card.Controls.AddRange(new Control[] { detail, buttons, title });

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            content.Controls.AddRange(new Control[] { new BorderBox(log) { Dock = DockStyle.Fill }, new Panel { Dock = DockStyle.Top, Height = 12 }, progress, new Panel { Dock = DockStyle.Top, Height = 12 }, card });

            var header = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(16, 8, 16, 8) };
            header.Controls.AddRange(new Control[] { new Marquee(visible.Select(t => t.Short).ToArray()) { Dock = DockStyle.Fill }, new ImageLogo("logo.png", true) { Dock = DockStyle.Right, Width = 160 } });

            var side = new Panel { Dock = DockStyle.Left, Width = 250, Padding = new Padding(12), BackColor = Theme.Side.Bg };
            side.Controls.AddRange(new Control[] { list, new Panel { Dock = DockStyle.Top, Height = 10 }, Search });
            Controls.AddRange(new Control[] { content, header, side });

            Search.QueryChanged += Filter;
            run.Click += delegate { RunSelected(); };
            cancel.Click += delegate { if (cts != null) cts.Cancel(); };
            report.Click += delegate
            {
                try { Browser.Open(lastReport); }
                catch (Exception ex) { log.AppendText(ex.Message + Environment.NewLine); }
            };
            Filter(string.Empty);
            if (visible.Count > 0) Select(visible[0]);
        }

        public IEnumerable<Tool> Listed { get { return list.Controls.Cast<Control>().Select(c => c.Tag as Tool).Where(t => t != null); } }

        private void Filter(string query)
        {
            list.Controls.Clear();
            foreach (var group in visible.Where(t => t.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 || t.Short.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0).GroupBy(t => t.Info.Group))
            {
                list.Controls.Add(new Label { Text = GroupNames[(int)group.Key].ToUpperInvariant(), AutoSize = false, Size = new Size(220, 26), TextAlign = ContentAlignment.BottomLeft, Font = Theme.F(8f, true), ForeColor = Theme.Side.Muted });
                foreach (Tool tool in group)
                {
                    var item = new Label { Text = tool.Name, Tag = tool, AutoSize = false, Size = new Size(220, 30), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Side.Text, Cursor = Cursors.Hand,
                        BackColor = tool == selected ? Theme.Side.Hover : Theme.Side.Bg };
                    item.Click += delegate { Select(tool); };
                    list.Controls.Add(item);
                }
            }
        }

        private void Select(Tool tool)
        {
            selected = tool;
            title.Text = tool.Name;
            detail.Text = tool.Detail;
            run.Text = tool.RunLabel;
            foreach (Control c in list.Controls) if (c.Tag != null) c.BackColor = c.Tag == tool ? Theme.Side.Hover : Theme.Side.Bg;
        }

        private void RunSelected()
        {
            Tool tool = selected;
            if (tool == null) return;
            var ctx = new ToolContext(tool, new Dictionary<string, string>());
            cts = new CancellationTokenSource();
            ctx.Cancel = cts.Token;
            log.Clear();
            progress.Value = 0;
            SetRunning(true);
            ctx.LineAdded += l => BeginInvoke((Action)(() => { log.AppendText(l.Format() + Environment.NewLine); progress.Value = l.Percent; }));
            bool elevate = tool.NeedsAdmin && !Win.IsAdmin();
            Task.Run(() => elevate ? ElevatedChild.RunAndWait(tool, new Dictionary<string, string>(), null, null, false) : ToolRunner.Execute(tool, ctx))
                .ContinueWith(t => BeginInvoke((Action)(() =>
                {
                    if (t.IsFaulted) log.AppendText(t.Exception.GetBaseException().Message + Environment.NewLine);
                    else if (elevate) log.AppendText("Yönetici olarak çalıştı, çıkış kodu: " + t.Result + Environment.NewLine);
                    if (ctx.ReportPath != null) lastReport = ctx.ReportPath;
                    progress.Value = 100;
                    SetRunning(false);
                })));
        }

        private void SetRunning(bool running)
        {
            run.Enabled = !running;
            cancel.Enabled = running;
            report.Enabled = !running && lastReport != null;
            list.Enabled = !running;
        }
    }
}
