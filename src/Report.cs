/*
 * Builds a single self-contained HTML report for a tool run from a ToolContext, and writes it with
 * a plain-text copy of the log into the context's log directory. Write counts the log lines by
 * level and picks a verdict from ctx.Code. It splits ctx.Sections into tabbed panes and inline
 * blocks and styles everything with inline CSS, so tab switching needs no script: hidden radio
 * inputs and CSS sibling selectors do it. Table returns an HTML string of the kind Write appends
 * unencoded as section content. Write stores the written path back on the context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Ralvaro {
  public static class Report {
    /// <summary>
    /// Every piece of tool, environment or header text passes through here, so characters such as
    /// &lt; or &amp; cannot break the markup; a null value becomes an empty string.
    /// </summary>
    public static string Enc(object v) { return WebUtility.HtmlEncode(Convert.ToString(v)); }

    /// <summary>
    /// The HTML is built in memory first and touches the disk only at the end, after which the file
    /// path is returned and also stored in ctx.ReportPath.
    /// </summary>
    public static string Write(ToolContext ctx) {
      var lines = ctx.Lines;
      // These three counts feed the summary cards; lines of any other level are not counted in a
      // card but still appear in the log.
      int nErr = lines.Count(l => l.Level == Level.Error);
      int nWarn = lines.Count(l => l.Level == Level.Warn);
      int nOk = lines.Count(l => l.Level == Level.Ok);

      // Code 0 gives the success verdict and 2 gives HATALI; every other value, including 1 or a
      // negative code, falls to HATA. vcls is appended after "badge " on the badge div, so it must
      // name one of the .badge.* classes in the style block.
      string verdict, vcls; switch (ctx.Code) { case 0: verdict="BAŞARILI"; vcls=RalvaroRt.D("=47="); break; case 2: verdict="HATALI"; vcls=RalvaroRt.D("*>6=71;"); break; default: verdict="HATA"; vcls=RalvaroRt.D("8:<"); break; }

      // Sections are grouped by tab: named tabs get their own pane, the rest render above the tabs.
      var allSections = ctx.Sections;
      var tabTitles = ctx.TabTitles;
      var tabSet = new HashSet<string>(tabTitles);
      // Sections whose key is not a tab title keep their original order and are rendered inline
      // above the tabs.
      var extra = allSections.Where(s => !tabSet.Contains(s.Key)).ToList();
      // Panes follow the order of TabTitles, not of Sections; a title with no matching section
      // makes First throw InvalidOperationException.
      var tabPanels = tabTitles.Select(t => allSections.First(s => s.Key == t)).ToList();
      // For example, two tab titles give nTabs 3: indices 0 and 1 for the sections and 2 for the
      // log. With no titles nTabs is 0 and no tab markup or tab CSS is emitted.
      int nTabs = tabPanels.Count > 0 ? tabPanels.Count + 1 : 0;   // log + sections

      var body = new StringBuilder();
      foreach (var l in lines) {
        // The CSS class chosen here colours the line by its level; any level other than Error,
        // Warn or Ok gets the fourth class.
        var css = l.Level==Level.Error?RalvaroRt.D("8:<"):l.Level==Level.Warn?RalvaroRt.D("-:*7"):l.Level==Level.Ok?RalvaroRt.D("50"):RalvaroRt.D("44*4?3");
        body.Append("<div class=\"").Append(css).Append(RalvaroRt.D("}e")).Append(Enc(l.Format())).Append("</div>");
      }

      var html = new StringBuilder();
      html.Append(RalvaroRt.D("fz<6=+%-7s8%;;ji\"?%%n#-#%~b54ezy\u0012\u001E\u0019\u001D@C\u0011\u0018\u0006\u0012P\u0012\u001E\u0016\u0006\u0006\u000F\u001FUK\u001B\u001B\n@ZA^]\u000B\u0002\u0010\u0004:uyt{\">k{vgaye`7*hggzjby?!whbsl8^^NP]Z\u0011J[WDY\u001A\u0017][C_AHB\u0002_NCOE\u001C\u0017\u0005\u001A"));
      // The window title joins fixed product text with the encoded tool name.
      html.Append("Ralvaro Araçları — ").Append(Enc(ctx.Tool.Name)).Append("</title>");
      html.Append(RalvaroRt.D("84< %2=/5:>kfl64) /;!:\")x`%' t\"|A\u0018\u0017\u0015\u0011\rF^CFB\u0013BDO\u0013\u0005\u0005\u001CS_[\u001C\u0015B0\u0005\u0006\t\u0002D0S7Ykw~p`\u007Fry\u007Fmzum'|amzg6<270q~<idH\\QW\u0004\u000E\u0004MJ\u0013QDBX\u000FEKOL@@H\u0016\u001D\u0002\u0012\u0016Q^Z"));
      // These custom properties hold the palette that the later rules reuse through var().
      html.Append(":root{--bg:#0B0D12;--surface:#141824;--surface2:#1B2030;--line:#232838;--line2:#303648;--text:#E6EAF2;--text2:#A2ABC0;--muted:#5F687D;--accent:#3DD6C6;--accent-deep:#0F8F84;--warn-col:#F0B020;--err-col:#E5484D}*{box-sizing:border-box}html,body{margin:0}body{font-family:'Segoe UI Variable',Inter,-apple-system,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;background:var(--bg);color:var(--text);font-size:13.5px;-webkit-font-smoothing:antialiased}");
      html.Append(".shell{max-width:1200px;margin:28px auto;background:var(--surface);border:1px solid var(--line);overflow:hidden;box-shadow:0 12px 30px -20px rgba(0,0,0,.7)}.top{padding:18px 22px;background:var(--surface);border-bottom:1px solid var(--line);display:flex;justify-content:space-between;align-items:flex-end;gap:16px;flex-wrap:wrap}.top-left{display:flex;align-items:center;gap:14px}.top h1{margin:0;font-size:17px;font-weight:800;letter-spacing:-.2px}.top .sub{color:var(--muted);font-size:12px;margin-top:2px}");
      // Verdict pill in the status colour.
      html.Append(".badge{min-width:92px;padding:7px 14px;border-radius:999px;text-align:center;font-weight:800;font-size:12px;letter-spacing:.8px;color:#000;box-shadow:0 8px 22px -14px rgba(0,0,0,.7)}.badge.ok{background:#32d583}.badge.warn{background:#f0b020}.badge.err{background:#e5484d}");
      html.Append(".meta{padding:10px 22px;background:var(--surface2);border-bottom:1px solid var(--line);display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:6px 18px;font-size:12px}.meta span{color:var(--muted);margin-right:6px}.m i{color:var(--text);font-style:normal;font-weight:600}.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;padding:16px 22px}.card{padding:12px;background:var(--surface2);border:1px solid var(--line);border-top:3px solid var(--accent);box-shadow:0 8px 22px -14px rgba(0,0,0,.45)}.card .k{font-size:10.5px;color:var(--muted);text-transform:uppercase;letter-spacing:.5px;font-weight:700}.card .v{font-size:22px;font-weight:800;margin-top:4px}");
      html.Append(".tabs{display:flex;gap:2px;padding:0 12px;background:var(--surface);border-bottom:1px solid var(--line);overflow-x:auto}.tab{padding:11px 14px;cursor:pointer;color:var(--muted);font-size:12.5px;font-weight:600;border-bottom:2px solid transparent;user-select:none;white-space:nowrap}.pane{padding:16px 18px;background:#0e1119}h2{margin:16px 22px 10px;font-size:14px;color:var(--accent)}.t{padding:0 22px}");
      html.Append(".err{color:var(--err-col)}.warn{color:var(--warn-col)}.ok{color:var(--accent)}.info{color:#aeb6c7}table{border-collapse:collapse;width:100%;font-size:12.5px;margin-bottom:16px}th{background:var(--surface2);text-align:left;padding:9px 11px;border-bottom:1px solid var(--line);color:var(--muted);font-size:10.5px;text-transform:uppercase;letter-spacing:.5px;font-weight:700}td{padding:8px 11px;border-bottom:1px solid var(--line);vertical-align:top}tr:hover td{background:var(--surface2)}");
      html.Append(".console{background:#07090D;color:#D5DCEC;padding:14px;font-family:Consolas,'JetBrains Mono',monospace;font-size:12px;white-space:pre-wrap;max-height:600px;overflow:auto;line-height:1.55}@keyframes fade{from{opacity:0;transform:translateY(4px)}to{opacity:1;transform:none}}@media(prefers-reduced-motion:reduce){*{animation:none!important;transition:none!important;scroll-behavior:auto!important}}");
      if (nTabs > 0) {
        // The radios are made invisible but stay in the document, because their checked state is
        // what selects the visible pane.
        html.Append(".tabset>input{position:absolute;opacity:0;pointer-events:none}");
        html.Append(".panes>.pane{display:none}");
        for (int i = 0; i < nTabs; i++) {
          html.AppendFormat(RalvaroRt.D("y/9;%o!g1;52=20+d?)+,.>m.\"\"$*\u001C\"*\u0008F\u000C\u0018\u001C\u0004L\0/\u0008\u000B\u0012\u0019\u001B\u001B\u0007PHX\u000BX\nX\u000BY\u0001\u0001\u0002\r\0\u0016\nou|#=yz{)q\u007Fcrrf8hd|}ab!nmoos<$4g\u000C^\u000C_CB"), i);
          // Double braces are AppendFormat escapes for literal CSS braces. For i=2 this emits
          // "#t2:checked~.panes>.pane:nth-child(3)", so radio order must match pane order, and the
          // radios must come before .panes as its siblings.
          html.AppendFormat("#t{0}:checked~.panes>.pane:nth-child({1}){{display:block;animation:fade .15s}}", i, i + 1);
        }
      }
      html.Append("</style></head><body><div class=\"shell\"><div class=\"top\"><div class=\"top-left\"><div><h1>").Append(Enc(ctx.Tool.Name)).Append("</h1><div class=\"sub\">Ralvaro Araçları</div></div></div>");
      html.Append("<div class=\"badge ").Append(vcls).Append(RalvaroRt.D("xe")).Append(verdict).Append("</div></div>");
      html.AppendFormat("<div class=\"cards\"><div class=\"card\"><div class=\"k\">Hata</div><div class=\"v err\">{0}</div></div><div class=\"card\"><div class=\"k\">Uyarı</div><div class=\"v warn\">{1}</div></div><div class=\"card\"><div class=\"k\">Başarılı</div><div class=\"v ok\">{2}</div></div></div>", nErr, nWarn, nOk);
      // Elapsed time is DateTime.Now minus ctx.Started, truncated to whole seconds (75.9 s shows
      // as 75), so Started must be a local time for the value to be right.
      html.AppendFormat("<div class=\"meta\"><div class=\"m\"><span>Bilgisayar</span><i>{0}</i></div><div class=\"m\"><span>Kullanıcı</span><i>{1}</i></div><div class=\"m\"><span>Sistem</span><i>{2} {3}</i></div><div class=\"m\"><span>Yetki</span><i>{4}</i></div><div class=\"m\"><span>Süre</span><i>{5} sn</i></div><div class=\"m\"><span>Sürüm</span><i>{6}</i></div></div>",
                     Enc(Environment.MachineName), Enc(Environment.UserName), Enc(Win.OsCaption()), Environment.Is64BitOperatingSystem?RalvaroRt.D("lox;7+"):RalvaroRt.D("iix;7+"), Win.IsAdmin()?RalvaroRt.D("?-=-"):RalvaroRt.D("2:!Ũ,"), (int)(DateTime.Now-ctx.Started).TotalSeconds, Enc(RalvaroRt.D("huiwll")));
      // Sections without a tab render inline.
      foreach (var sec in extra) html.Append("<h2>").Append(Enc(sec.Key)).Append("</h2><div class=\"t\">").Append(sec.Value).Append("</div>");

      // Radio-driven tabs: one pane per named tab, then the log.
      if (nTabs > 0) {
        // The radios, the label strip and the panes must all be direct children of this wrapper
        // for the ~ selectors to match.
        html.Append("<div class=\"tabset\">");
        // All radios share the name "tab", so checking one unchecks the rest; only the first one
        // gets the extra attribute text, the others get none.
        for (int i = 0; i < nTabs; i++) html.AppendFormat("<input type=\"radio\" name=\"tab\" id=\"t{0}\"{1}>",
          i, i==0?RalvaroRt.D("z80<=499"):string.Empty);
        html.Append("<div class=\"tabs\">");
        // Each label's for attribute points at the radio with the same index, so clicking the
        // label checks that radio.
        for (int i = 0; i < tabPanels.Count; i++)
          html.AppendFormat("<label class=\"tab\" for=\"t{0}\">{1}</label>", i, Enc(tabPanels[i].Key));
        // The log label takes index tabPanels.Count, which equals nTabs - 1, the last radio.
        html.AppendFormat("<label class=\"tab\" for=\"t{0}\">Günlük</label>", tabPanels.Count);
        html.Append("</div><div class=\"panes\">");
        // Section values are appended without encoding, so callers must pass ready HTML.
        foreach (var tp in tabPanels) html.Append("<div class=\"pane\">").Append(tp.Value).Append("</div>");
        html.Append("<div class=\"pane\"><div class=\"console\">").Append(body).Append("</div></div>");
        html.Append("</div></div>");
      } else {
        // With no named tabs the log is shown directly, with no tab strip.
        html.Append("<div class=\"console\">").Append(body).Append("</div>");   // no named tabs: plain log
      }
      html.Append("</div></body></html>");
      // CreateDirectory does nothing if the folder already exists.
      Directory.CreateDirectory(ctx.LogDir);
      // The name is the tool's report prefix, a separator, ctx.Stamp and an extension; two runs
      // with the same stamp overwrite each other's files.
      var path = Path.Combine(ctx.LogDir, ctx.Tool.ReportPrefix + RalvaroRt.D("\u0005") + ctx.Stamp + RalvaroRt.D("t3,42"));
      // The HTML file is written with a UTF-8 byte order mark, and the text log below is written
      // without one.
      File.WriteAllText(path, html.ToString(), new UTF8Encoding(true));
      // ChangeExtension swaps only the extension, so the text log sits beside the report under the
      // same base name.
      File.WriteAllLines(Path.ChangeExtension(path, RalvaroRt.D("t77>")), lines.Select(l => l.Format()).ToArray(), new UTF8Encoding(false));
      // ReportPath is set only if both writes succeed; if either throws, it keeps its previous
      // value.
      ctx.ReportPath = path;
      return path;
    }

    /// <summary>Render a generic results table.</summary>
    public static string Table(string[] headers, IEnumerable<KeyValuePair<string, string[]>> rows) {
      // One header row is built from the headers, then one body row per pair. The key goes into
      // the first cell as-is, while header and value cells are encoded. Row lengths are not
      // checked against the header count.
      var sb = new StringBuilder(RalvaroRt.D("f/9;2:ba&!n"));
      foreach (var h in headers) sb.Append(RalvaroRt.D("f/0g")).Append(Enc(h)).Append("</th>");
      sb.Append("</tr></thead><tbody>");
      foreach (var r in rows) { sb.Append("<tr><td>").Append(r.Key??string.Empty).Append(RalvaroRt.D("}e")); foreach (var c in r.Value) sb.Append(RalvaroRt.D("f/<g")).Append(Enc(c)).Append("</td>"); sb.Append("</tr>"); }
      return sb.Append(RalvaroRt.D("ft,8<39c")).ToString();
    }
  }
}
