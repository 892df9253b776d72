/*
 * Runs the SqlPsModul installer with options taken from the tool parameters, forwards its progress
 * messages to the tool context and turns the returned SqlPsResult into report tables. Run fills a
 * SqlPsOptions object and passes it to SqlPsModul.Run along with a callback that maps each
 * SqlPsLevel to the matching context method. It then hands the result to AddReport. Last, when an
 * install succeeded from a source with a fixed prefix, the first matching file in the work
 * directory is copied beside the application under a versioned name, and any error in that step is
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralvaro.SqlPs;

namespace Ralvaro.Tools
{
    [ToolInfo(ToolGroup.Other, 10)]
    public sealed class SqlPsModulTool : Tool
    {
        public override string Id { get { return RalvaroRt.D(""); } }
        public override string Name { get { return RalvaroRt.D(""); } }
        public override string ReportPrefix { get { return RalvaroRt.D(""); } }
        public override string Detail { get { return RalvaroRt.D(""); } }
        public override string RunLabel { get { return RalvaroRt.D(""); } }
        public override bool NeedsAdmin { get { return true; } }

        public override void Run(ToolContext ctx)
        {
            // Force is true only on an exact, case-sensitive match of its parameter.
            // FixExecutionPolicy is on unless its parameter matches a value case-insensitively, so
            // a missing parameter (null) leaves it on.
            var o = new SqlPsOptions
            {
                PackagePath = ctx.Param(RalvaroRt.D("*:3<*"), null),
                Force = ctx.Param(RalvaroRt.D(" 4*5?"), null) == RalvaroRt.D("k"),
                FixExecutionPolicy = !string.Equals(ctx.Param(RalvaroRt.D("*440*67<"), null), RalvaroRt.D(">43,02="), StringComparison.OrdinalIgnoreCase),
                WorkDir = ctx.NewDownloadDir(RalvaroRt.D("")),
                Cancel = ctx.Cancel,
            };
            // The application directory is added to the search directories, so a package placed
            // next to the tool can be found there.
            o.SearchDirs.Add(ctx.AppDir);
            var sql = ctx.Param(RalvaroRt.D(")*4"), null);
            // One value, matched case-insensitively, turns SQL testing off; any other non-blank
            // value names the instance; a blank or missing value keeps the option's default
            // instance.
            if (string.Equals(sql, RalvaroRt.D("#43"), StringComparison.OrdinalIgnoreCase)) o.TestSql = false;
            else if (!string.IsNullOrWhiteSpace(sql)) o.SqlInstance = sql;
            // The same value on this parameter empties DownloadUrls, which leaves only the package
            // path and the search directories as sources.
            if (string.Equals(ctx.Param(RalvaroRt.D("35<0,29"), null), RalvaroRt.D("#43"), StringComparison.OrdinalIgnoreCase)) o.DownloadUrls.Clear();
            o.BackupDir = Path.Combine(ctx.AppDir, RalvaroRt.D("\u0003><<539/"));

            // The first callback argument is passed unchanged as the first argument of the context
            // method, and any level other than Ok, Warn and Error is reported as Info.
            var res = SqlPsModul.Run(o, (p, lv, m) =>
            {
                switch (lv)
                {
                    case SqlPsLevel.Ok: ctx.Ok(p, m); break;
                    case SqlPsLevel.Warn: ctx.Warn(p, m); break;
                    case SqlPsLevel.Error: ctx.Error(p, m); break;
                    default: ctx.Info(p, m); break;
                }
            });
            // The report is built whatever the result code, so failed runs still show their
            // details; the final Ok message is sent only when Code is 0.
            AddReport(ctx, res);
            if (res.Code == 0) ctx.Ok(99, RalvaroRt.D(""));

            // Önbelleğe alınan paketi yanına, sürüm adlı bir yedek kopya olarak da bırak
            try
            {
                // The copy is made only when an install happened, the source string starts with
                // the fixed prefix and a version is known, because the version goes into the file
                // name.
                if (res.Installed && res.PackageSource != null && res.PackageSource.StartsWith(RalvaroRt.D("2/,)"))
                    && res.PackageVersion != null)
                {
                    var cached = Directory.GetFiles(o.WorkDir, RalvaroRt.D("pu6,.4;")).FirstOrDefault();
                    var copy = Path.Combine(ctx.AppDir, RalvaroRt.D(")*4*;-*8 }") + res.PackageVersion + RalvaroRt.D("t5-)58"));
                    // An existing copy with the same version is never overwritten, so running
                    // again with the same version does nothing here.
                    if (cached != null && !File.Exists(copy)) { File.Copy(cached, copy); ctx.Info(99, RalvaroRt.D("") + copy); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds up to four tab sections from the result: a summary table, an installations table,
        /// a policy table and a SQL test table. Every row is a pair of a row class (used as its
        /// status marker) and its cell texts.
        /// </summary>
        static void AddReport(ToolContext ctx, SqlPsResult r)
        {
            var rows = new List<KeyValuePair<string, string[]>>
            {
                Row(r.PowerShellVersion != null ? RalvaroRt.D("50") : RalvaroRt.D("8:<"), RalvaroRt.D("\r26=1(/}\u0002<'4$\u0004<0&'"), r.PowerShellVersion ?? RalvaroRt.D("#43")),
                Row(string.Empty, RalvaroRt.D("t\u0015\u001D\r~\u0019.<?6'>$<"), r.DotNetVersion ?? RalvaroRt.D("e")),
                Row(r.Installed ? RalvaroRt.D("50") : string.Empty, RalvaroRt.D("\u0011.*,2*1"), r.Installed ? RalvaroRt.D("") + r.InstallDir : RalvaroRt.D("")),
                Row(string.Empty, RalvaroRt.D(""), r.PackageSource == null ? RalvaroRt.D("w") : r.PackageSource + (r.PackageVersion != null ? RalvaroRt.D("z{p") + r.PackageVersion + RalvaroRt.D("s") : string.Empty)),
                Row(string.Empty, RalvaroRt.D(""), r.PackageSha256 ?? RalvaroRt.D("w")),
            };
            // The backup row and the policy rows are added only when their values exist, so the
            // summary grows with what the run produced.
            if (r.BackupPath != null) rows.Add(Row(RalvaroRt.D("-:*7"), RalvaroRt.D(""), r.BackupPath));
            if (r.PolicyBefore != null)
            {
                rows.Add(Row(r.PolicyBefore.AllowsModules ? RalvaroRt.D("50") : RalvaroRt.D("-:*7"), RalvaroRt.D(""), r.PolicyBefore.Effective + RalvaroRt.D("z⁏x") + r.PolicyBefore.EffectiveScope));
                // The after-policy row is nested under the before check, because its change note
                // reads PolicyBefore.LocalMachine.
                if (r.PolicyAfter != null)
                    rows.Add(Row(r.PolicyAfter.AllowsModules ? RalvaroRt.D("50") : RalvaroRt.D("8:<"), RalvaroRt.D(""), r.PolicyAfter.Effective + RalvaroRt.D("z⁏x")
                        + r.PolicyAfter.EffectiveScope + (r.PolicyChanged ? RalvaroRt.D("") + (r.PolicyBefore.LocalMachine ?? RalvaroRt.D("\u000F5<<86286")) + RalvaroRt.D("") : string.Empty)));
            }
            // Three outcomes: a plain import shows its version, an import that only worked with
            // bypass shows the error text with the middle class, and a failed import shows
            // ImportError or a fixed fallback if that is null.
            rows.Add(Row(r.ImportOk ? RalvaroRt.D("50") : r.ImportOkWithBypass ? RalvaroRt.D("-:*7") : RalvaroRt.D("8:<"), RalvaroRt.D(""),
                r.ImportOk ? RalvaroRt.D("") + r.ImportVersion + RalvaroRt.D("s") : r.ImportOkWithBypass ? RalvaroRt.D("") + r.ImportError : r.ImportError ?? RalvaroRt.D(".>+-~:84>>55?")));
            ctx.AddTabSection(RalvaroRt.D(""), Report.Table(new[] { RalvaroRt.D("\u001146-,00"), RalvaroRt.D("\t46,¹") }, rows));

            var inst = new List<KeyValuePair<string, string[]>>();
            // Rows from before the run get a class only when incomplete, while rows from after get
            // a pass or fail class, so only new problems are marked as failures.
            foreach (var i in r.Before) inst.Add(new KeyValuePair<string, string[]>(i.Complete ? string.Empty : RalvaroRt.D("-:*7"), new[] { RalvaroRt.D(""), i.Version.ToString(), i.Scope, i.Complete ? RalvaroRt.D(".:5") : RalvaroRt.D(""), i.Path }));
            foreach (var i in r.After) inst.Add(new KeyValuePair<string, string[]>(i.Complete ? RalvaroRt.D("50") : RalvaroRt.D("8:<"), new[] { RalvaroRt.D("\t46+?"), i.Version.ToString(), i.Scope, i.Complete ? RalvaroRt.D(".:5") : RalvaroRt.D(""), i.Path }));
            // The installations section is added only when at least one installation was found
            // before or after.
            if (inst.Count > 0)
                ctx.AddTabSection(RalvaroRt.D(""), Report.Table(new[] { RalvaroRt.D("\0:580"), RalvaroRt.D("\t§*¥3"), RalvaroRt.D("\u0011:(*?2"), RalvaroRt.D("\u001E4+ ?3=/"), RalvaroRt.D("") }, inst));

            // The policy section lists each scope, with null values replaced by one fixed text,
            // and marks the local machine row when the run changed it.
            if (r.PolicyAfter != null)
            {
                var a = r.PolicyAfter;
                var rs = new List<KeyValuePair<string, string[]>>
                {
                    new KeyValuePair<string, string[]>(a.MachineGpo != null ? RalvaroRt.D("-:*7") : string.Empty, new[] { RalvaroRt.D("\u0017:;1719\r=?92/w|\u0012\u001A\u0004a"), a.MachineGpo ?? RalvaroRt.D("\u000F5<<86286") }),
                    new KeyValuePair<string, string[]>(a.UserGpo != null ? RalvaroRt.D("-:*7") : string.Empty, new[] { RalvaroRt.D(""), a.UserGpo ?? RalvaroRt.D("\u000F5<<86286") }),
                    new KeyValuePair<string, string[]>(string.Empty, new[] { RalvaroRt.D("\u0019.*+;1(\u0008!6\""), a.CurrentUser ?? RalvaroRt.D("\u000F5<<86286") }),
                    new KeyValuePair<string, string[]>(r.PolicyChanged ? RalvaroRt.D("50") : string.Empty, new[] { RalvaroRt.D("\u00164;82\u0012=>::>4"), (a.LocalMachine ?? RalvaroRt.D("\u000F5<<86286")) + (r.PolicyChanged ? RalvaroRt.D("z{p¯0<9gr") + (r.PolicyBefore.LocalMachine ?? RalvaroRt.D("\u000F5<<86286")) + RalvaroRt.D("s") : string.Empty) }),
                    new KeyValuePair<string, string[]>(string.Empty, new[] { RalvaroRt.D("\r26=1(/}$2\"\"7.ť9+%Ź"), a.Default }),
                    new KeyValuePair<string, string[]>(a.AllowsModules ? RalvaroRt.D("50") : RalvaroRt.D("8:<"), new[] { RalvaroRt.D(""), a.Effective + RalvaroRt.D("zs") + a.EffectiveScope + RalvaroRt.D("s") }),
                };
                ctx.AddTabSection(RalvaroRt.D("\n440*67<"), Report.Table(new[] { RalvaroRt.D("\u0011:(*?2"), RalvaroRt.D("") }, rs));
            }
            // Each SQL test entry gives its name as Key, and Value holds a pass flag (Value.Key)
            // and a detail text (Value.Value); the flag picks both the row class and the status
            // cell.
            if (r.SqlTests.Count > 0)
                ctx.AddTabSection(RalvaroRt.D(""), Report.Table(new[] { RalvaroRt.D(""), RalvaroRt.D("\t46,¹"), RalvaroRt.D("\u001B\"*Ũ0+ŭ") },
                    r.SqlTests.Select(t => new KeyValuePair<string, string[]>(t.Value.Key ? RalvaroRt.D("50") : RalvaroRt.D("-:*7"),
                        new[] { t.Key, t.Value.Key ? RalvaroRt.D("") : RalvaroRt.D(""), t.Value.Value }))));
        }

        /// <summary>
        /// Pairs a row class with a two-cell row of label and value.
        /// </summary>
        static KeyValuePair<string, string[]> Row(string cls, string k, string v)
        {
            return new KeyValuePair<string, string[]>(cls, new[] { k, v });
        }
    }
}
