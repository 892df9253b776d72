/*
 * Plain data holders with no behavior beyond two small members. The option fields arrive with
 * defaults already set, the installed record holds one copy's scope, path, version and
 * completeness, and the policy class holds one execution-policy value per scope. The result record
 * gathers before and after lists, policy snapshots, import outcome and test results. The only
 * logic is AllowsModules, which compares the effective policy against three fixed values, and
 * ToString on the installed record.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ralvaro.SqlPs
{
    public sealed class SqlPsOptions
    {
        public string PackagePath;
        public List<string> SearchDirs = new List<string>();
        /// <summary>
        /// Two sources are filled in by default; replacing the list replaces every download source.
        /// </summary>
        public List<string> DownloadUrls = new List<string> { RalvaroRt.D("!L`F\u007F/\\bwgx8.)?+\'`!B\u007FZ|t`Hz>>q{9W]?i"), RalvaroRt.D("!L`F\u007F/\\bwgx8.)?+\'`!B\u007F]\\\u007FbZ|h{?Z5\\m{8]5:{_8:5\\\u007F/8k[h]]Mx=Kk?w\u007F/]m\u007FbZ|k/z]_{];_5{b&") };
        public bool FixExecutionPolicy = true;
        public bool TestSql = true;
        public int StallSeconds = 60;
        public int DownloadAttempts = 4;
        public string WorkDir;
        public string BackupDir;
        public bool Force;
        public string SqlInstance;
        public CancellationToken Cancel = CancellationToken.None;
    }

    public sealed class SqlPsInstalled
    {
        public string Scope;          // AllUsers | CurrentUser
        public string Path;
        public Version Version;
        public bool Complete;
        public override string ToString() { return Version + RalvaroRt.D("zs") + Scope + RalvaroRt.D("s"); }
    }

    public sealed class SqlPsPolicy
    {
        public string MachineGpo;
        public string UserGpo;
        public string CurrentUser;
        public string LocalMachine;
        public string Default;
        public string Effective;
        public string EffectiveScope;
        public bool AllowsModules
        {
            get
            {
                // A null Effective becomes empty and matches none of the three values, so
                // AllowsModules is false; lower-casing makes the match case-insensitive.
                string v = (Effective ?? string.Empty).ToLowerInvariant();
                return v == RalvaroRt.D("(>56*:/45=55") || v == RalvaroRt.D("/5*<-+.41'55") || v == RalvaroRt.D("8\"(8-,");
            }
        }
    }

    public sealed class SqlPsResult
    {
        public string PowerShellVersion;
        public string DotNetVersion;
        public string PackageSource;
        public string PackageSha256;
        public Version PackageVersion;
        public List<SqlPsInstalled> Before = new List<SqlPsInstalled>();
        public bool Installed;
        public string InstallDir;
        public string BackupPath;
        public List<SqlPsInstalled> After = new List<SqlPsInstalled>();
        public SqlPsPolicy PolicyBefore, PolicyAfter;
        public bool PolicyChanged;
        public bool ImportOk;
        public bool ImportOkWithBypass;
        public string ImportVersion;
        public string ImportError;
        /// <summary>
        /// Each entry pairs a key string with a success flag and a text, kept in the order added.
        /// </summary>
        public List<KeyValuePair<string, KeyValuePair<bool, string>>> SqlTests =
            new List<KeyValuePair<string, KeyValuePair<bool, string>>>();
        public int Code;
    }
}
