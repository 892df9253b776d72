/*
 * Checks a Windows machine's prerequisites for the module, finds copies already installed, obtains
 * a package from an explicit path, local folders or download URLs, validates and installs it, and
 * can relax the machine execution policy before testing that the module imports and, optionally,
 * that it reaches SQL instances. Run drives every step in a fixed order and returns early on fatal
 * conditions. Results build up in one SqlPsResult, and messages pass through a wrapper that also
 * sets the result code. Packages are checked twice: InspectPackage reads the zip without
 * extracting it, and Install extracts to a staging folder and verifies signatures before anything
 * under Program Files changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using SqlTestResult = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<bool, string>>;

namespace Ralvaro.SqlPs
{
    /// <summary>
    /// All members are static and the class holds only constants and a readonly array, so
    /// everything one run needs travels in the SqlPsOptions and SqlPsResult objects passed between
    /// methods.
    /// </summary>
    public static class SqlPsModul
    {
        public const string ModuleName = "SqlServer";
        public const string GalleryUrl = "https://www.powershellgallery.com/api/v2/package/SqlServer";
        /// <summary>
        /// Upper bound on a package file, 300 MiB (300 × 1,048,576 bytes). InspectPackage rejects
        /// larger files, and Download aborts once the declared or written size passes it.
        /// </summary>
        private const long MaxPackageBytes = 314572800L;
        /// <summary>
        /// Ceiling on the sum of declared uncompressed entry sizes, 900 MiB, three times the
        /// package limit. InspectPackage checks it before anything is extracted.
        /// </summary>
        private const long MaxUnpackedBytes = 943718400L;
        /// <summary>
        /// InspectPackage rejects archives with more entries than this, and also archives with
        /// none.
        /// </summary>
        private const int MaxEntries = 8000;
        private const string ShellIdKey = @"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell";
        private const string PolicyGpoKey = @"SOFTWARE\Policies\Microsoft\Windows\PowerShell";
        /// <summary>
        /// Extensions, compared in lower case, whose files VerifyMicrosoftSigned always checks in
        /// addition to its first six sampled files.
        /// </summary>
        private static readonly string[] CodeFiles = { ".dll", ".exe", ".ps1", ".psm1", ".psd1", ".ps1xml", ".cdxml" };

        /// <summary>
        /// Native trust check wrapped by WinTrust. It returns 0 when the file's signature verifies
        /// and a nonzero status otherwise.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

        /// <summary>
        /// Returns the result object filled as far as the run got. Fatal conditions log an error
        /// and return early instead of throwing. Cancellation surfaces as
        /// OperationCanceledException from the token checks and from Download and Install.
        /// </summary>
        public static SqlPsResult Run(SqlPsOptions o, Action<int, SqlPsLevel, string> log)
        {
            SqlPsResult r = new SqlPsResult();
            // Wraps the caller's log so each message also updates r.Code. An error sets 1, and a
            // warning sets 2 only while the code is still 0, so errors win: Warn then Error gives
            // 1, and Error then Warn stays 1. Exceptions thrown by the caller's log are swallowed,
            // so logging cannot abort the run.
            Action<int, SqlPsLevel, string> L = delegate(int p, SqlPsLevel lv, string m) {
                if (lv == SqlPsLevel.Error)      r.Code = 1;
                else if (lv == SqlPsLevel.Warn && r.Code == 0) r.Code = 2;
                if (log != null) { try { log(p, lv, m); } catch {} }
            };

            // Adds TLS 1.2 to the enabled protocols without removing others, ahead of any
            // download. A platform that rejects the setting is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}

            r.PowerShellVersion = RegStr(RegistryHive.LocalMachine, RalvaroRt.D(""), RalvaroRt.D("\n4/<,\u000C48>?\u00064$$=:$"), RegistryView.Default);
            Version psVer = ParseVer(r.PowerShellVersion);
            // A missing or unparsable registry value gives a null version, which counts as too
            // old, so the run stops before touching anything.
            if (psVer == null || psVer < new Version(5, 1))
            {
                L(5, SqlPsLevel.Error, RalvaroRt.D("") + (r.PowerShellVersion ?? RalvaroRt.D("#43")) + RalvaroRt.D(""));
                return r;
            }
            L(5, SqlPsLevel.Ok, RalvaroRt.D("") + r.PowerShellVersion);

            // The release number is read from the 64-bit registry view. A missing value becomes 0,
            // which DotNetName reports as unknown and which also falls below the threshold.
            object release = RegVal(RegistryHive.LocalMachine, RalvaroRt.D(""), RalvaroRt.D("\u0008>4<?,9"), RegistryView.Registry64);
            int rel = release == null ? 0 : Convert.ToInt32(release);
            r.DotNetVersion = DotNetName(rel);
            // A release below 461808 only produces a warning; the run continues.
            if (rel < 461808)
                L(7, SqlPsLevel.Warn, RalvaroRt.D("") + r.DotNetVersion + RalvaroRt.D(""));
            else
                L(7, SqlPsLevel.Ok, RalvaroRt.D("") + r.DotNetVersion);

            // Installation writes under Program Files and the policy change writes to HKLM, so
            // without administrator rights the run ends here.
            if (!IsAdmin())
            {
                L(8, SqlPsLevel.Error, RalvaroRt.D(""));
                return r;
            }

            // Snapshot taken before any change. Incomplete copies are logged as warnings, which
            // raises r.Code to at least 2.
            r.Before = FindInstalled();
            foreach (SqlPsInstalled inst in r.Before)
            {
                L(10, inst.Complete ? SqlPsLevel.Info : SqlPsLevel.Warn,
                    RalvaroRt.D("") + inst.Version + RalvaroRt.D("z⁏x") + inst.Scope + RalvaroRt.D("z⁏x") + inst.Path + (inst.Complete ? string.Empty : RalvaroRt.D("")));
            }
            if (r.Before.Count == 0)
                L(10, SqlPsLevel.Info, RalvaroRt.D("\t*4\n;-*8 s=>2«8©j =;;#9m&&ş(*i"));

            // Legacy folders are only counted and reported; nothing is removed or changed because
            // of them.
            List<string> legacy = FindLegacySqlps();
            if (legacy.Count > 0)
                L(11, SqlPsLevel.Info, RalvaroRt.D("") + legacy.Count + RalvaroRt.D(""));

            // The highest complete version in one particular scope. Incomplete copies and copies
            // in other scopes never count as the current install.
            SqlPsInstalled current = r.Before
                .Where(i => i.Scope == RalvaroRt.D("") && i.Complete)
                .OrderByDescending(i => i.Version)
                .FirstOrDefault();

            string pkg = null;
            Version pkgVer = null;
            // Full acquisition, with download allowed, happens when no usable copy is installed,
            // when Force is set, or when an explicit package path is given. Otherwise only local
            // files are considered, and one is used only when it is strictly newer than the
            // current version.
            if (current == null || o.Force || !string.IsNullOrEmpty(o.PackagePath))
            {
                pkg = AcquirePackage(o, r, L, true, out pkgVer);
                // Failing to get a package is fatal only when nothing is installed. If a copy
                // exists, the run warns and goes on to test that copy.
                if (pkg == null)
                {
                    if (current == null)
                    {
                        L(40, SqlPsLevel.Error, RalvaroRt.D(""));
                        return r;
                    }
                    L(40, SqlPsLevel.Warn, RalvaroRt.D("") + current.Version + RalvaroRt.D("z(¤+¢2\u00A0$>6p53!58j., \"&5\"0m"));
                }
            }
            else
            {
                Version foundVer;
                string found = AcquirePackage(o, r, L, false, out foundVer);
                // An equal or older local package is ignored, so a rerun with the same file does
                // not reinstall.
                if (found != null && foundVer > current.Version)
                {
                    pkg = found;
                    pkgVer = foundVer;
                    L(30, SqlPsLevel.Info, RalvaroRt.D("") + foundVer + RalvaroRt.D("zex") + current.Version);
                }
                else
                {
                    L(30, SqlPsLevel.Ok, RalvaroRt.D("\t*4\n;-*8 s") + current.Version + RalvaroRt.D(""));
                }
            }

            if (pkg != null)
            {
                // Last cancellation point before files are written under the module root.
                o.Cancel.ThrowIfCancellationRequested();
                // Install logs its own errors. A false result ends the run with r.Installed still
                // false.
                if (!Install(o, r, pkg, pkgVer, L))
                    return r;
            }

            // Rescans after installing so the tests run against what is actually on disk, using
            // the same scope and completeness rule as the first selection.
            r.After = FindInstalled();
            SqlPsInstalled active = r.After
                .Where(i => i.Scope == RalvaroRt.D("") && i.Complete)
                .OrderByDescending(i => i.Version)
                .FirstOrDefault();
            // If no complete copy exists after the rescan, there is nothing to test, so the policy
            // and import steps are skipped.
            if (active == null)
            {
                L(70, SqlPsLevel.Error, RalvaroRt.D(""));
                return r;
            }

            // The policy is evaluated for the machine as a whole. Only when it blocks modules does
            // the code decide whether it may change the local-machine value.
            r.PolicyBefore = ReadPolicy();
            L(75, SqlPsLevel.Info, RalvaroRt.D("") + r.PolicyBefore.Effective + RalvaroRt.D("zs") + r.PolicyBefore.EffectiveScope + RalvaroRt.D("s"));
            if (!r.PolicyBefore.AllowsModules)
            {
                // This prefix is shared by the user group-policy scope label that ReadPolicy
                // returns. ReadPolicy ranks group policy above the local-machine value, so
                // changing that value would not alter the effective policy, and the block is only
                // reported.
                if (r.PolicyBefore.EffectiveScope.StartsWith(RalvaroRt.D("\u001D\u000B\u0017")))
                {
                    L(76, SqlPsLevel.Warn, RalvaroRt.D("") + r.PolicyBefore.Effective + RalvaroRt.D(""));
                }
                else if (r.PolicyBefore.EffectiveScope == RalvaroRt.D("\u0019.*+;1(\u0008!6\""))
                {
                    L(76, SqlPsLevel.Warn, RalvaroRt.D("") + r.PolicyBefore.Effective + RalvaroRt.D(""));
                }
                else if (!o.FixExecutionPolicy)
                {
                    L(76, SqlPsLevel.Warn, RalvaroRt.D("") + r.PolicyBefore.Effective + RalvaroRt.D("s`x*;¸9378p63%1Ŋ#k,,ő&ē9+1)-+\" ,T"));
                }
                else
                {
                    try
                    {
                        // Writes the value into both registry views. PolicyChanged records that
                        // this run altered machine state. The message shows the previous
                        // local-machine value, or a label with Default when none was set.
                        SetLocalMachinePolicy(RalvaroRt.D("\u0008>56*:\u000F45=55"));
                        r.PolicyChanged = true;
                        L(77, SqlPsLevel.Ok, RalvaroRt.D("") + (r.PolicyBefore.LocalMachine ?? RalvaroRt.D(".:6Ũ3,ŭ'r⇁p") + r.PolicyBefore.Default) + RalvaroRt.D("") + (r.PolicyBefore.LocalMachine ?? RalvaroRt.D("\u000F5<<86286")) + RalvaroRt.D(""));
                    }
                    catch (Exception ex)
                    {
                        // A failed write is logged as an error, but the run still continues to the
                        // import test.
                        L(77, SqlPsLevel.Error, RalvaroRt.D("\n440*67<r*1+ŧ;58+/Źsn") + ex.Message);
                    }
                }
            }
            else
            {
                L(76, SqlPsLevel.Ok, RalvaroRt.D(""));
            }

            // Re-read even when nothing was written, so PolicyAfter always shows the state the
            // import test ran under.
            r.PolicyAfter = ReadPolicy();
            o.Cancel.ThrowIfCancellationRequested();

            L(80, SqlPsLevel.Info, RalvaroRt.D(""));
            string importError;
            // The first attempt runs under the normal policy. Only if it fails is a second attempt
            // made with bypass. A bypass success means the policy is the obstacle (warning); two
            // failures mean the module itself does not load (error).
            string importVer = TestImport(active.Version, false, out importError);
            if (importVer != null)
            {
                r.ImportOk = true;
                r.ImportVersion = importVer;
                L(88, SqlPsLevel.Ok, RalvaroRt.D("") + importVer + RalvaroRt.D(""));
            }
            else
            {
                // ImportError keeps the message from the first attempt. The error log prefers the
                // bypass attempt's message when there is one.
                r.ImportError = importError;
                string bypassVer = TestImport(active.Version, true, out importError);
                r.ImportOkWithBypass = bypassVer != null;
                if (r.ImportOkWithBypass)
                    L(88, SqlPsLevel.Warn, RalvaroRt.D("") + Short(r.ImportError) + RalvaroRt.D(""));
                else
                    L(88, SqlPsLevel.Error, RalvaroRt.D("") + Short(importError ?? r.ImportError));
            }

            // The SQL tests run only if the module loaded in at least one mode. TestSql always
            // uses bypass.
            if (o.TestSql && (r.ImportOk || r.ImportOkWithBypass))
            {
                List<string> instances = new List<string>();
                // An explicit instance takes precedence. Otherwise at most the first five
                // registered local instances are tried.
                if (!string.IsNullOrWhiteSpace(o.SqlInstance))
                    instances.Add(o.SqlInstance.Trim());
                else
                    instances.AddRange(LocalSqlInstances().Take(5));

                if (instances.Count == 0)
                {
                    L(92, SqlPsLevel.Info, RalvaroRt.D(""));
                }
                else
                {
                    r.SqlTests = TestSql(active.Version, instances);
                    // Each result pairs an instance name with a success flag and a detail text.
                    // Failures are logged as warnings, never as errors.
                    foreach (SqlTestResult t in r.SqlTests)
                    {
                        if (t.Value.Key)
                            L(95, SqlPsLevel.Ok, RalvaroRt.D("") + t.Key + RalvaroRt.D("z⇉x") + t.Value.Value);
                        else
                            L(95, SqlPsLevel.Warn, RalvaroRt.D("") + t.Key + RalvaroRt.D("z99ņ2>2<?24Šlw") + Short(t.Value.Value) + RalvaroRt.D(""));
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Collects every copy found under two module roots in Program Files, plus two per-profile
        /// locations for each folder in the system drive's users directory, where the scope label
        /// carries the profile name. Directory errors are swallowed, so an unreadable profile tree
        /// yields a shorter list rather than an exception.
        /// </summary>
        public static List<SqlPsInstalled> FindInstalled()
        {
            List<SqlPsInstalled> list = new List<SqlPsInstalled>();
            Scan(list, Path.Combine(ProgramFiles64, RalvaroRt.D("\r26=1(/\r=$5#\u0005?19&\u0017\u0005&*: (1\u001F\u00130*\u0014!7\u000C\u001E\n")), RalvaroRt.D(""));
            Scan(list, Path.Combine(ProgramFiles64, RalvaroRt.D("\n4/<,\u000C48>?\u000C\u001C93!9/8\u0014\u001A?#\u001F(05%3")), RalvaroRt.D("\u001B74\u000C-:..r{\0>!2&\u0006\".$%nxe"));
            try
            {
                string users = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? RalvaroRt.D("\u0019a\u0004"), RalvaroRt.D("\u000F(=+-"));
                foreach (string profile in Directory.GetDirectories(users))
                {
                    Scan(list, Path.Combine(profile, RalvaroRt.D("")), RalvaroRt.D("\u0019.*+;1(\u0008!6\"q") + Path.GetFileName(profile));
                    Scan(list, Path.Combine(profile, RalvaroRt.D("\u001E4;,3:2)!\u000F\0>!2&\u0006\".$%\u0012\u0002#)7/%2\u001A\u00145))\u001E\n\u000F\u001B\r")), RalvaroRt.D("\u0019.*+;1(\u0008!6\"q") + Path.GetFileName(profile) + RalvaroRt.D("zs\u0008\niv"));
                }
            }
            catch {}
            return list;
        }

        /// <summary>
        /// Checks each immediate subfolder and then the root itself for a manifest with a parsable
        /// version, so both versioned layouts (root/version) and a module placed directly in root
        /// are found. An exception stops this root but keeps the entries already added.
        /// </summary>
        private static void Scan(List<SqlPsInstalled> list, string root, string scope)
        {
            try
            {
                if (!Directory.Exists(root))
                    return;
                List<string> dirs = new List<string>(Directory.GetDirectories(root)) { root };
                foreach (string dir in dirs)
                {
                    string psd1 = Path.Combine(dir, RalvaroRt.D(""));
                    if (!File.Exists(psd1))
                        continue;
                    Version ver = ReadModuleVersion(psd1);
                    if (ver == null)
                        continue;
                    list.Add(new SqlPsInstalled { Scope = scope, Path = dir, Version = ver, Complete = LooksComplete(dir) });
                }
            }
            catch {}
        }

        /// <summary>
        /// A folder counts as complete when one specific file exists and the whole tree holds at
        /// least 10 files matching the pattern. Any error counts as incomplete.
        /// </summary>
        private static bool LooksComplete(string dir)
        {
            try
            {
                if (!File.Exists(Path.Combine(dir, RalvaroRt.D("\t*4\n;-*8 } \";f"))))
                    return false;
                return Directory.GetFiles(dir, RalvaroRt.D(""), SearchOption.AllDirectories).Length >= 10;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies a regex to the whole manifest text and parses group 1 with ParseVer. An
        /// unreadable file or a missing match gives null, which makes Scan skip the folder.
        /// </summary>
        private static Version ReadModuleVersion(string psd1)
        {
            try
            {
                Match m = Regex.Match(File.ReadAllText(psd1), RalvaroRt.D(""), RegexOptions.IgnoreCase);
                return m.Success ? ParseVer(m.Groups[1].Value) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns each version folder, under either Program Files root, that contains the legacy
        /// module folder. When the x86 variable is unset, both roots resolve to the same path.
        /// </summary>
        private static List<string> FindLegacySqlps()
        {
            List<string> list = new List<string>();
            foreach (string programFiles in new string[] { ProgramFiles64, ProgramFilesX86 })
            {
                try
                {
                    string sqlRoot = Path.Combine(programFiles, RalvaroRt.D(""));
                    if (!Directory.Exists(sqlRoot))
                        continue;
                    foreach (string versionDir in Directory.GetDirectories(sqlRoot))
                    {
                        string sqlps = Path.Combine(versionDir, RalvaroRt.D(""));
                        if (Directory.Exists(sqlps))
                            list.Add(sqlps);
                    }
                }
                catch {}
            }
            return list;
        }

        /// <summary>
        /// Tries three sources in order and returns the first usable package path, with its version
        /// in ver: the explicit PackagePath, then the highest-versioned valid file from
        /// CandidateFiles, then, only when allowDownload is true, each URL in DownloadUrls. Each
        /// success records the source, version and SHA-256 in r. Returns null, with ver null, when
        /// nothing qualifies.
        /// </summary>
        private static string AcquirePackage(SqlPsOptions o, SqlPsResult r, Action<int, SqlPsLevel, string> L, bool allowDownload, out Version ver)
        {
            ver = null;
            // An invalid explicit path only causes a warning; the search falls through to local
            // candidates and downloads.
            if (!string.IsNullOrEmpty(o.PackagePath))
            {
                Version givenVer = InspectPackage(o.PackagePath, L);
                if (givenVer != null)
                {
                    ver = givenVer;
                    r.PackageSource = RalvaroRt.D(")>¿02:2}6<#(7mt") + o.PackagePath;
                    r.PackageVersion = givenVer;
                    r.PackageSha256 = Sha256(o.PackagePath);
                    L(20, SqlPsLevel.Ok, RalvaroRt.D("\n:3<*e|") + o.PackagePath + RalvaroRt.D("zs") + givenVer + RalvaroRt.D("s"));
                    return o.PackagePath;
                }
                L(20, SqlPsLevel.Warn, RalvaroRt.D("\t>¿02:2}\"2;4\"w? &')'ſ#- ų:/3|g") + o.PackagePath);
            }

            string best = null;
            Version bestVer = null;
            foreach (string candidate in CandidateFiles(o))
            {
                // Candidates are inspected without a logger so InspectPackage stays quiet, and a
                // one-line note is logged here instead.
                Version candidateVer = InspectPackage(candidate, null);
                if (candidateVer == null)
                {
                    L(22, SqlPsLevel.Info, RalvaroRt.D("") + candidate);
                    continue;
                }
                // The comparison is strict, so among equal versions the first file enumerated
                // wins.
                if (bestVer == null || candidateVer > bestVer)
                {
                    best = candidate;
                    bestVer = candidateVer;
                }
            }
            if (best != null)
            {
                ver = bestVer;
                r.PackageSource = RalvaroRt.D("") + best;
                r.PackageVersion = bestVer;
                r.PackageSha256 = Sha256(best);
                L(25, SqlPsLevel.Ok, RalvaroRt.D("") + best + RalvaroRt.D("zs") + bestVer + RalvaroRt.D("s"));
                return best;
            }

            // Local-only mode, used when a copy is already installed: no network access happens.
            if (!allowDownload)
                return null;

            // Default work folder under the temp path. CreateDirectory does nothing when the
            // folder already exists.
            string workDir = o.WorkDir ?? Path.Combine(Path.GetTempPath(), RalvaroRt.D("\u0015)38\r.0\r!"));
            Directory.CreateDirectory(workDir);
            foreach (string url in o.DownloadUrls)
            {
                o.Cancel.ThrowIfCancellationRequested();
                // The file name is built from the absolute hash of the URL, so different URLs
                // normally get different files. Download deletes any existing file of that name
                // first.
                string target = Path.Combine(workDir, RalvaroRt.D(")*4*;-*8 \u000C") + Math.Abs(url.GetHashCode()).ToString(RalvaroRt.D("\"")) + RalvaroRt.D("t5-)58"));
                try
                {
                    L(26, SqlPsLevel.Info, RalvaroRt.D("Ū5<0,604+<\"kv") + url);
                    // Starts at -10 so the first report with a known total fires at 0%. Later
                    // reports need a rise of at least 10 points. The progress value 26 + pct/10
                    // spans 26 to 36; for example, 47% is logged at 30.
                    int lastPct = -10;
                    Download(url, target, o,
                        (done, total) => {
                            // Without a Content-Length the total stays at -1 and no percentage is
                            // logged.
                            if (total <= 0)
                                return;
                            int pct = (int)(done * 100 / total);
                            if (pct >= lastPct + 10)
                            {
                                lastPct = pct;
                                L(26 + pct / 10, SqlPsLevel.Info, string.Format(RalvaroRt.D(""), pct, done / 1048576.0, total / 1048576.0));
                            }
                        },
                        msg => L(30, SqlPsLevel.Info, msg));

                    // A downloaded file that fails inspection stays on disk, and the next URL is
                    // tried.
                    Version downloadedVer = InspectPackage(target, L);
                    if (downloadedVer == null)
                    {
                        L(36, SqlPsLevel.Info, RalvaroRt.D("Ū5<0,608<s 0=2 u-.¯,<<%7xc") + url);
                        continue;
                    }
                    ver = downloadedVer;
                    r.PackageSource = url;
                    r.PackageVersion = downloadedVer;
                    r.PackageSha256 = Sha256(target);
                    L(37, SqlPsLevel.Ok, RalvaroRt.D("") + downloadedVer + RalvaroRt.D("zs") + (new FileInfo(target).Length / 1048576L) + RalvaroRt.D("z\u0016\u001Ap"));
                    return target;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A 404, which Download rethrows without retrying, gets a shorter not-found
                    // message. Other failures include the exception text.
                    WebException webEx = ex as WebException;
                    HttpWebResponse resp = webEx == null ? null : webEx.Response as HttpWebResponse;
                    bool notFound = resp != null && resp.StatusCode == HttpStatusCode.NotFound;
                    L(36, SqlPsLevel.Info, (notFound ? RalvaroRt.D("") : RalvaroRt.D("Ū5<0,608?648lw")) + url + (notFound ? string.Empty : RalvaroRt.D("z⁏x") + ex.Message));
                }
            }
            L(38, SqlPsLevel.Warn, RalvaroRt.D(""));
            return null;
        }

        /// <summary>
        /// Lazily yields package-like files from SearchDirs, the current desktop and four folders
        /// in every user profile. The folder list is built at the first iteration, but files are
        /// listed only as the caller advances, so AcquirePackage's inspections interleave with the
        /// enumeration.
        /// </summary>
        private static IEnumerable<string> CandidateFiles(SqlPsOptions o)
        {
            List<string> dirs = new List<string>(o.SearchDirs ?? new List<string>());
            try
            {
                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            }
            catch {}
            try
            {
                string users = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? RalvaroRt.D("\u0019a\u0004"), RalvaroRt.D("\u000F(=+-"));
                foreach (string profile in Directory.GetDirectories(users))
                {
                    dirs.Add(Path.Combine(profile, RalvaroRt.D("\u001E>+2*0,")));
                    dirs.Add(Path.Combine(profile, RalvaroRt.D("\u001E4/720=9!")));
                    dirs.Add(Path.Combine(profile, RalvaroRt.D("")));
                    dirs.Add(Path.Combine(profile, RalvaroRt.D("")));
                }
            }
            catch {}

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty entries are dropped and folders are compared case-insensitively, so a desktop
            // that is also in SearchDirs is listed once.
            foreach (string dir in dirs.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string[] files;
                try
                {
                    // Missing or unreadable folders are skipped silently.
                    if (!Directory.Exists(dir))
                        continue;
                    files = Directory.GetFiles(dir, RalvaroRt.D(")*4*;-*8 y"));
                }
                catch
                {
                    continue;
                }
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    // Only files with one of two extensions, or with no extension, pass;
                    // extensions are matched after lower-casing.
                    if (ext != RalvaroRt.D("t5-)58") && ext != RalvaroRt.D("t!1)") && ext != string.Empty)
                        continue;
                    // A file reached through two folder spellings is yielded once, keyed by its
                    // full path ignoring case.
                    if (seen.Add(Path.GetFullPath(file)))
                        yield return file;
                }
            }
        }

        /// <summary>
        /// Validates a package without extracting it and returns its version, or null on any
        /// failure. The checks run cheapest first: file size, entry count, each entry name, total
        /// unpacked size, presence of the manifest, then the metadata XML, whose id must match and
        /// whose version must parse. Every check throws InvalidDataException, so one catch logs the
        /// reason (when L is given) and returns null.
        /// </summary>
        public static Version InspectPackage(string path, Action<int, SqlPsLevel, string> L)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Accepts sizes from 1 MiB up to MaxPackageBytes; a 500 KiB file or a 301 MiB file
                // is rejected. The message shows the size in KiB, or a marker when the file is
                // missing.
                if (!info.Exists || info.Length < 1048576L || info.Length > MaxPackageBytes)
                    throw new InvalidDataException(RalvaroRt.D("") + (info.Exists ? (info.Length / 1024L) + RalvaroRt.D("z\u0010\u001A") : RalvaroRt.D("#43")) + RalvaroRt.D("s"));

                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    if (zip.Entries.Count == 0 || zip.Entries.Count > MaxEntries)
                        throw new InvalidDataException(RalvaroRt.D(""));

                    long unpacked = 0;
                    bool hasManifest = false;
                    ZipArchiveEntry nuspec = null;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Names are normalised by EntryName before the safety check, so escaped or
                        // backslash forms are judged the way Extract will resolve them.
                        string name = EntryName(entry);
                        if (!SafeEntry(name))
                            throw new InvalidDataException(RalvaroRt.D("=§.<0,5'r*?=lw") + entry.FullName);
                        // Sums the uncompressed lengths declared in the archive directory. The
                        // limit is checked after the loop, so an unsafe name is reported before an
                        // oversized total.
                        unpacked += entry.Length;
                        if (name.Equals(RalvaroRt.D(""), StringComparison.OrdinalIgnoreCase))
                            hasManifest = true;
                        // Only a top-level entry (no separator) with this suffix counts. If there
                        // are several, the last one enumerated is used.
                        if (!name.Contains(RalvaroRt.D("u")) && name.EndsWith(RalvaroRt.D("t5-*.:?"), StringComparison.OrdinalIgnoreCase))
                            nuspec = entry;
                    }
                    if (unpacked > MaxUnpackedBytes)
                        throw new InvalidDataException(RalvaroRt.D(";¼ũ53Ůă}0<)$\"w³:!k*µ7³'"));
                    if (!hasManifest)
                        throw new InvalidDataException(RalvaroRt.D(""));
                    if (nuspec == null)
                        throw new InvalidDataException(RalvaroRt.D("t5-*.:?}+<;"));

                    // DTD processing is prohibited and no resolver is set, so loading the metadata
                    // cannot pull in external entities or files.
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    using (Stream s = nuspec.Open())
                    {
                        doc.Load(XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                    }

                    string id = null;
                    string version = null;
                    // Only the first matching element is taken for the id and for the version,
                    // wherever it sits in the document.
                    foreach (XmlNode node in doc.GetElementsByTagName(RalvaroRt.D("3?")))
                    {
                        id = node.InnerText.Trim();
                        break;
                    }
                    foreach (XmlNode node in doc.GetElementsByTagName(RalvaroRt.D(",>**702")))
                    {
                        version = node.InnerText.Trim();
                        break;
                    }
                    // The comparison ignores case. A missing id element leaves null, which fails
                    // the check.
                    if (!string.Equals(id, RalvaroRt.D("\t*4\n;-*8 "), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(RalvaroRt.D("") + id);
                    Version ver = ParseVer(version);
                    if (ver == null)
                        throw new InvalidDataException(RalvaroRt.D("") + version);
                    return ver;
                }
            }
            catch (Exception ex)
            {
                if (L != null)
                    L(20, SqlPsLevel.Info, RalvaroRt.D("") + Path.GetFileName(path) + RalvaroRt.D("sax") + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads url to dest in at least one try and up to DownloadAttempts tries, resuming
        /// from the bytes already on disk with a Range request. Returns normally once the file is
        /// complete. Cancellation and 404 are thrown at once; other failures are thrown after the
        /// last attempt, carrying the last error.
        /// </summary>
        private static void Download(string url, string dest, SqlPsOptions o, Action<long, long> progress, Action<string> warn)
        {
            long total = -1;
            Exception lastError = null;
            // Starts from no file, so resuming only ever continues data written by this call.
            if (File.Exists(dest))
                File.Delete(dest);

            for (int attempt = 1; attempt <= Math.Max(1, o.DownloadAttempts); attempt++)
            {
                o.Cancel.ThrowIfCancellationRequested();
                long have = File.Exists(dest) ? new FileInfo(dest).Length : 0;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = RalvaroRt.D("");
                    req.Timeout = 30000;
                    // The stall timeout is StallSeconds but never below 15 s. The connect timeout
                    // is fixed at 30 s.
                    req.ReadWriteTimeout = Math.Max(15, o.StallSeconds) * 1000;
                    req.AllowAutoRedirect = true;
                    req.MaximumAutomaticRedirections = 10;
                    if (have > 0)
                        req.AddRange(have);

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                        // A server that ignores the range sends the full body, so the offset
                        // resets and the file is recreated instead of appended to. Example: with
                        // 50 MiB on disk, a full 200 MiB response is written from 0 with total 200
                        // MiB. A partial response of 150 MiB gives total 50 + 150 = 200 MiB.
                        if (have > 0 && !partial)
                            have = 0;
                        long length = resp.ContentLength;
                        if (length > 0)
                            total = have + length;
                        // total stays -1 when no length was ever declared, so only a declared size
                        // can fail here. The running check inside the loop covers unknown lengths.
                        if (total > MaxPackageBytes)
                            throw new IOException(RalvaroRt.D("") + total);

                        using (Stream input = resp.GetResponseStream())
                        using (FileStream output = new FileStream(dest, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[81920];
                            long written = have;
                            int read;
                            DateTime lastReport = DateTime.MinValue;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                o.Cancel.ThrowIfCancellationRequested();
                                output.Write(buffer, 0, read);
                                written += read;
                                if (written > MaxPackageBytes)
                                    throw new IOException(RalvaroRt.D(""));
                                // Progress calls are throttled to about one every 700 ms, plus a
                                // final call after the loop.
                                if ((DateTime.Now - lastReport).TotalMilliseconds > 700)
                                {
                                    progress(written, total);
                                    lastReport = DateTime.Now;
                                }
                            }
                            progress(written, total);
                            // A stream that ends short of a known total counts as a failure, so
                            // the next attempt resumes from the shorter file.
                            if (total > 0 && written < total)
                                throw new IOException(RalvaroRt.D("8:Ň5?1(Ŭr6\":39t>+;)'*žle") + written + RalvaroRt.D("u") + total + RalvaroRt.D("z99 *v"));
                        }
                    }
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (WebException ex)
                {
                    // Retrying a 404 cannot help, so it is rethrown at once. A 416 means the
                    // stored offset does not fit the resource, so the partial file is deleted and
                    // the next attempt starts from zero.
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                        throw;
                    if (resp != null && resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(dest))
                        File.Delete(dest);
                    // The error response is closed so its connection is released before the next
                    // attempt.
                    if (resp != null)
                        resp.Close();
                    lastError = ex;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }

                long size = File.Exists(dest) ? new FileInfo(dest).Length : 0;
                // The warning reports the size kept on disk and the next attempt number. A 2 s
                // pause follows every failed attempt.
                if (attempt < o.DownloadAttempts)
                    warn(string.Format(RalvaroRt.D(""), size / 1048576.0, lastError.Message, attempt + 1));
                Thread.Sleep(2000);
            }
            throw lastError ?? new IOException(RalvaroRt.D("35<0,29}02ď0$Ŧ'Ť0"));
        }

        /// <summary>
        /// Installs into a folder named after ver under the machine module root. It extracts to a
        /// sibling staging folder, verifies signatures there, moves any existing folder of the same
        /// version to a backup, then renames staging to the target. Failures log an error, remove
        /// staging and return false. Cancellation also removes staging but is rethrown. Other
        /// installed versions are not touched.
        /// </summary>
        private static bool Install(SqlPsOptions o, SqlPsResult r, string pkg, Version ver, Action<int, SqlPsLevel, string> L)
        {
            string moduleRoot = Path.Combine(ProgramFiles64, RalvaroRt.D("\r26=1(/\r=$5#\u0005?19&\u0017\u0005&*: (1\u001F\u00130*\u0014!7\u000C\u001E\n"));
            string target = Path.Combine(moduleRoot, ver.ToString());
            string staging = Path.Combine(moduleRoot, RalvaroRt.D("\u00054*2?\0%8<:\u000F") + ver);
            // InstallDir is set before any work, so it is filled even when installation fails.
            r.InstallDir = target;

            // Counts other shell processes by name, excluding this one. The warning is logged only
            // when the folder about to be replaced already exists.
            List<Process> running = Process.GetProcesses()
                .Where(p => {
                    try
                    {
                        string name = p.ProcessName.ToLowerInvariant();
                        return name == RalvaroRt.D("*4/<,,48>?") || name == RalvaroRt.D("*,+1") || name == RalvaroRt.D("*4/<,,48>?\u000F8%2");
                    }
                    catch
                    {
                        return false;
                    }
                })
                .Where(p => p.Id != Process.GetCurrentProcess().Id)
                .ToList();
            if (running.Count > 0 && Directory.Exists(target))
                L(42, SqlPsLevel.Warn, running.Count + RalvaroRt.D(""));

            try
            {
                Directory.CreateDirectory(moduleRoot);
                // A staging folder left from an earlier run is deleted so extraction starts from
                // an empty folder.
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                L(45, SqlPsLevel.Info, RalvaroRt.D("") + staging);
                Extract(pkg, staging, o.Cancel);

                string detail;
                // Nothing under the module root is replaced until the extracted files pass the
                // signature check.
                if (!VerifyMicrosoftSigned(staging, out detail))
                {
                    L(55, SqlPsLevel.Error, RalvaroRt.D("") + detail);
                    TryDelete(staging);
                    return false;
                }
                L(55, SqlPsLevel.Ok, RalvaroRt.D("") + detail + RalvaroRt.D("s"));

                // The existing target is moved out rather than deleted. If the move fails, nothing
                // is replaced and staging is removed.
                if (Directory.Exists(target))
                {
                    // The backup root defaults to the temp path, which may be on another volume
                    // than Program Files. MoveDir handles that case by copying.
                    string backupRoot = o.BackupDir ?? Path.Combine(Path.GetTempPath(), RalvaroRt.D("\u0015)38\r.0\r!\u000C\t422?"));
                    string backup = Path.Combine(backupRoot, RalvaroRt.D("\t*4\n;-*8 \u000C") + ver + RalvaroRt.D("\u0005") + DateTime.Now.ToString(RalvaroRt.D("#\"! \u0013\u001289\r\u001B\u0018<;$'")));
                    Directory.CreateDirectory(backupRoot);
                    try
                    {
                        MoveDir(target, backup);
                        r.BackupPath = backup;
                        L(60, SqlPsLevel.Info, RalvaroRt.D("\u0017>.:++|") + ver + RalvaroRt.D("z048-©.¡r*553ň1u>*ėŸ +Žwb") + backup);
                    }
                    catch (Exception ex)
                    {
                        L(60, SqlPsLevel.Error, RalvaroRt.D("") + ex.Message);
                        TryDelete(staging);
                        return false;
                    }
                }

                // Same-volume rename of staging into place, so the target appears only after
                // extraction and verification have finished.
                Directory.Move(staging, target);
                r.Installed = true;
                L(65, SqlPsLevel.Ok, RalvaroRt.D("\t*4\n;-*8 s") + ver + RalvaroRt.D("z0-++38(hs") + target);
                return true;
            }
            catch (OperationCanceledException)
            {
                TryDelete(staging);
                throw;
            }
            catch (Exception ex)
            {
                L(65, SqlPsLevel.Error, RalvaroRt.D("") + ex.Message);
                TryDelete(staging);
                return false;
            }
        }

        /// <summary>
        /// Writes every entry of the zip under dir, skipping packaging metadata: entries with
        /// either of two name prefixes, one specific top-level name, and the top-level entry with
        /// the metadata suffix that InspectPackage reads. Each resolved path must stay inside dir,
        /// or extraction throws and leaves the partial folder for the caller to delete.
        /// </summary>
        private static void Extract(string pkg, string dir, CancellationToken ct)
        {
            // The full path of dir, with trailing backslashes trimmed and a fixed suffix appended,
            // is the prefix every extracted path must start with.
            string root = Path.GetFullPath(dir).TrimEnd('\\') + RalvaroRt.D("\u0006");
            using (ZipArchive zip = ZipFile.OpenRead(pkg))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    string name = EntryName(entry);
                    if (name.StartsWith(RalvaroRt.D("\u0005)=5-p"), StringComparison.OrdinalIgnoreCase) || name.StartsWith(RalvaroRt.D("*:;2?89r"), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (name.Equals(RalvaroRt.D("\u0001\u001877*:2)\r\u0007)!3$\t{2&$"), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!name.Contains(RalvaroRt.D("u")) && name.EndsWith(RalvaroRt.D("t5-*.:?"), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Forward slashes become backslashes and GetFullPath resolves the path,
                    // collapsing any relative segments before the containment test.
                    string full = Path.GetFullPath(Path.Combine(dir, name.Replace('/', '\\')));
                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(RalvaroRt.D("=§.<0,5'r*?=lw") + entry.FullName);

                    // Entries ending in the same literal used for the top-level test are directory
                    // entries and are only created.
                    if (name.EndsWith(RalvaroRt.D("u")))
                    {
                        Directory.CreateDirectory(full);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // File.Create overwrites, so if an entry name appears twice, the last copy is
                    // kept.
                    using (Stream input = entry.Open())
                    using (FileStream output = File.Create(full))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Turns backslashes into forward slashes and decodes percent-escapes. If unescaping
        /// throws, the slash-normalised name is kept. InspectPackage and Extract both use it, so
        /// validation sees the same name that extraction resolves.
        /// </summary>
        private static string EntryName(ZipArchiveEntry e)
        {
            string name = e.FullName.Replace('\\', '/');
            try
            {
                name = Uri.UnescapeDataString(name);
            }
            catch {}
            return name;
        }

        /// <summary>
        /// Rejects an empty name, a name that starts with one literal or contains another, and a
        /// name with any path segment equal to a third literal. Extract checks containment again
        /// after resolving the path.
        /// </summary>
        private static bool SafeEntry(string n)
        {
            if (string.IsNullOrEmpty(n) || n.StartsWith(RalvaroRt.D("u")) || n.Contains(RalvaroRt.D("`")))
                return false;
            return !n.Split('/').Any(p => p == RalvaroRt.D("tu"));
        }

        /// <summary>
        /// Fails when fewer than 10 files were extracted. Otherwise it checks a sample, and each
        /// file must pass WinTrust with status 0 and have a signer subject containing a fixed text.
        /// The first failure stops the check and names the file in detail. On success, detail
        /// reports how many files were checked.
        /// </summary>
        private static bool VerifyMicrosoftSigned(string dir, out string detail)
        {
            string[] files = Directory.GetFiles(dir, RalvaroRt.D(""), SearchOption.AllDirectories);
            if (files.Length < 10)
            {
                detail = RalvaroRt.D("") + files.Length + RalvaroRt.D("s");
                return false;
            }
            // Example: 40 files, 2 of them with the prefix and 25 of them code files. The sample
            // holds the 2 prefixed files, 4 more in listing order, then the code files not already
            // chosen; the second Distinct removes the overlap.
            List<string> sample = files
                .Where(f => Path.GetFileName(f).StartsWith(RalvaroRt.D(""), StringComparison.OrdinalIgnoreCase))
                .Concat(files)
                .Distinct()
                .Take(6)
                .Concat(files.Where(f => CodeFiles.Contains(Path.GetExtension(f).ToLowerInvariant())))
                .Distinct()
                .ToList();
            foreach (string file in sample)
            {
                int code = WinTrust(file);
                if (code != 0)
                {
                    // The status is formatted with a fixed format string so the message shows the
                    // raw trust result.
                    detail = Path.GetFileName(file) + RalvaroRt.D("z25#?,ŭ}56·4$$=/jcx1") + code.ToString(RalvaroRt.D("\u0002c")) + RalvaroRt.D("s");
                    return false;
                }
                // An unsigned file or an unreadable certificate leaves the subject empty, which
                // fails the text test.
                string subject = string.Empty;
                try
                {
                    subject = X509Certificate.CreateFromSignedFile(file).Subject;
                }
                catch {}
                if (subject.IndexOf(RalvaroRt.D(""), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    detail = Path.GetFileName(file) + RalvaroRt.D("") + subject;
                    return false;
                }
            }
            detail = sample.Count + RalvaroRt.D("z\u001F\u0014\u0015~;937'<483=");
            return true;
        }

        /// <summary>
        /// Gathers the group-policy values (machine, then user), the current-user and local-machine
        /// registry values, and an edition-dependent default, and picks the effective policy in
        /// that order of precedence. A registry value that is empty or equal to one sentinel string
        /// (ignoring case) is skipped as if unset.
        /// </summary>
        public static SqlPsPolicy ReadPolicy()
        {
            SqlPsPolicy p = new SqlPsPolicy();
            p.MachineGpo = GpoPolicy(RegistryHive.LocalMachine);
            p.UserGpo = GpoPolicy(RegistryHive.CurrentUser);
            p.CurrentUser = RegStr(RegistryHive.CurrentUser, RalvaroRt.D(""), RalvaroRt.D("\u001F#=:++52<\u0003?=?4-"), RegistryView.Default);
            p.LocalMachine = RegStr(RegistryHive.LocalMachine, RalvaroRt.D(""), RalvaroRt.D("\u001F#=:++52<\u0003?=?4-"), RegistryView.Registry64);
            // The default differs between server and client editions, as decided by IsServer.
            p.Default = IsServer() ? RalvaroRt.D("\u0008>56*:\u000F45=55") : RalvaroRt.D("\u0008>+-,6?)77");

            if (p.MachineGpo != null)
            {
                p.Effective = p.MachineGpo;
                p.EffectiveScope = RalvaroRt.D("");
            }
            else if (p.UserGpo != null)
            {
                p.Effective = p.UserGpo;
                p.EffectiveScope = RalvaroRt.D("\u001D\u000B\u0017y\u000B,9/\u0002<<85.");
            }
            else if (!string.IsNullOrEmpty(p.CurrentUser) && !p.CurrentUser.Equals(RalvaroRt.D("\u000F5<<86286"), StringComparison.OrdinalIgnoreCase))
            {
                p.Effective = p.CurrentUser;
                p.EffectiveScope = RalvaroRt.D("\u0019.*+;1(\u0008!6\"");
            }
            else if (!string.IsNullOrEmpty(p.LocalMachine) && !p.LocalMachine.Equals(RalvaroRt.D("\u000F5<<86286"), StringComparison.OrdinalIgnoreCase))
            {
                p.Effective = p.LocalMachine;
                p.EffectiveScope = RalvaroRt.D("\u00164;82\u0012=>::>4");
            }
            else
            {
                p.Effective = p.Default;
                // The scope label names the default and the edition it came from.
                p.EffectiveScope = RalvaroRt.D("\u000C:**?&ŭ13=py") + (IsServer() ? RalvaroRt.D("\t>*/;-") : RalvaroRt.D("3(,<3<5")) + RalvaroRt.D("s");
            }
            return p;
        }

        /// <summary>
        /// Returns null when the enable value is absent and a fixed policy when it is 0. Otherwise
        /// it returns the configured policy string, or null if that string is empty. Reads the
        /// 64-bit view of the given hive.
        /// </summary>
        private static string GpoPolicy(RegistryHive hive)
        {
            object enabled = RegVal(hive, RalvaroRt.D(""), RalvaroRt.D("\u001F59;2:\u000F> : %%"), RegistryView.Registry64);
            if (enabled == null)
                return null;
            if (Convert.ToInt32(enabled) == 0)
                return RalvaroRt.D("\u0008>+-,6?)77");
            string policy = RegStr(hive, RalvaroRt.D(""), RalvaroRt.D("\u001F#=:++52<\u0003?=?4-"), RegistryView.Registry64);
            if (string.IsNullOrEmpty(policy))
                return null;
            return policy;
        }

        /// <summary>
        /// Writes both the 64-bit and 32-bit registry views, so shells of either bitness read the
        /// same value. Empty input or the sentinel value deletes the entry, and a value that is
        /// already absent is not an error. Anything else is stored as a string. CreateSubKey
        /// creates the key if it is missing, and failures propagate to the caller.
        /// </summary>
        public static void SetLocalMachinePolicy(string value)
        {
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.CreateSubKey(RalvaroRt.D("")))
                {
                    if (string.IsNullOrEmpty(value) || value.Equals(RalvaroRt.D("\u000F5<<86286"), StringComparison.OrdinalIgnoreCase))
                        key.DeleteValue(RalvaroRt.D("\u001F#=:++52<\u0003?=?4-"), false);
                    else
                        key.SetValue(RalvaroRt.D("\u001F#=:++52<\u0003?=?4-"), value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// A 32-bit process on a 64-bit OS gets redirected from the system directory to 32-bit
        /// binaries. The sysnative path, when it exists, is preferred in that case; otherwise the
        /// system directory path is used.
        /// </summary>
        private static string PowerShellExe
        {
            get
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string sysnative = Path.Combine(windows, RalvaroRt.D(""));
                if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && File.Exists(sysnative))
                    return sysnative;
                return Path.Combine(Environment.SystemDirectory, RalvaroRt.D(""));
            }
        }

        /// <summary>
        /// Runs a script built around ver in a separate shell, optionally with bypass, and waits up
        /// to 180 s. Only a regex on stdout decides success, and its group 1 is returned as the
        /// loaded version. On failure, error takes the first meaningful line of stderr, then of
        /// stdout, then a fixed text.
        /// </summary>
        private static string TestImport(Version ver, bool bypass, out string error)
        {
            string script = RalvaroRt.D("") + ver + RalvaroRt.D("");
            KeyValuePair<string, string> output = RunPs(script, bypass, 180000);
            Match m = Regex.Match(output.Key ?? string.Empty, RalvaroRt.D(""));
            if (m.Success)
            {
                error = null;
                return m.Groups[1].Value;
            }
            error = FirstLine(output.Value) ?? FirstLine(output.Key) ?? RalvaroRt.D("");
            return null;
        }

        /// <summary>
        /// A regex screens instance names before they are placed in the script, and names that fail
        /// it get a failure entry at once. One script covers all valid instances, runs with bypass
        /// and has 240 s. Stdout lines carrying a marker are split into at most four fields
        /// (marker, instance, flag, detail), so the detail may itself contain the separator.
        /// </summary>
        private static List<SqlTestResult> TestSql(Version ver, List<string> instances)
        {
            List<SqlTestResult> result = new List<SqlTestResult>();
            List<string> valid = instances.Where(i => Regex.IsMatch(i, RalvaroRt.D(""))).ToList();
            foreach (string invalid in instances.Except(valid))
                result.Add(new SqlTestResult(invalid, new KeyValuePair<bool, string>(false, RalvaroRt.D("=>¿<,,5'r¥\"?3<t4.ź"))));
            if (valid.Count == 0)
                return result;

            StringBuilder script = new StringBuilder(RalvaroRt.D("") + ver + RalvaroRt.D(""));
            script.Append(RalvaroRt.D(""));
            // Each valid name is wrapped in a quoting literal, and the names are joined with a
            // separator literal to form one list inside the script.
            script.Append(RalvaroRt.D("") + string.Join(RalvaroRt.D("v"), valid.Select(s => RalvaroRt.D("}") + s + RalvaroRt.D("}"))) + RalvaroRt.D(""));
            script.Append(RalvaroRt.D(""));
            script.Append(RalvaroRt.D(""));
            script.Append(RalvaroRt.D(""));

            KeyValuePair<string, string> output = RunPs(script.ToString(), true, 240000);
            foreach (string line in (output.Key ?? string.Empty).Split('\n'))
            {
                // Example: the line marker|srv1|flag|a|b splits into marker, srv1, flag and a|b.
                string[] parts = line.Trim().Split(new char[] { '|' }, 4);
                if (parts.Length == 4 && parts[0] == RalvaroRt.D(""))
                    result.Add(new SqlTestResult(parts[1], new KeyValuePair<bool, string>(parts[2] == RalvaroRt.D("k"), parts[3])));
            }
            // Instances with no result line, for example when the script failed or timed out, get
            // a failure carrying the first stderr line or a fixed text.
            foreach (string missing in valid.Where(s => !result.Any(x => x.Key == s)))
                result.Add(new SqlTestResult(missing, new KeyValuePair<bool, string>(false, FirstLine(output.Value) ?? RalvaroRt.D(".>+-~¸=1ţČ=02Ŧ"))));
            return result;
        }

        /// <summary>
        /// Starts the shell without a window and passes the script inline after replacing one
        /// character with an escaped form. Stdout and stderr are collected asynchronously and
        /// returned as Key and Value.
        /// </summary>
        private static KeyValuePair<string, string> RunPs(string script, bool bypass, int timeoutMs)
        {
            string args = RalvaroRt.D("") + (bypass ? RalvaroRt.D("") : string.Empty) + RalvaroRt.D("") + script.Replace(RalvaroRt.D("x"), RalvaroRt.D("\u0006y")) + RalvaroRt.D("z&z");
            ProcessStartInfo psi = new ProcessStartInfo(PowerShellExe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.SystemDirectory
            };
            using (Process proc = new Process { StartInfo = psi })
            {
                StringBuilder stdout = new StringBuilder();
                StringBuilder stderr = new StringBuilder();
                // The handlers run on thread-pool threads, so appends take a lock on the builder.
                proc.OutputDataReceived += (s, e) => {
                    if (e.Data != null)
                        lock (stdout) { stdout.AppendLine(e.Data); }
                };
                proc.ErrorDataReceived += (s, e) => {
                    if (e.Data != null)
                        lock (stderr) { stderr.AppendLine(e.Data); }
                };
                proc.Start();
                // Both streams are read asynchronously, so neither pipe can fill up and block the
                // child while the other is being awaited.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // On timeout the process is killed and a note with the limit in seconds is added
                // to stderr, which callers then see as the error.
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(); } catch {}
                    lock (stderr)
                    {
                        stderr.AppendLine(RalvaroRt.D("") + (timeoutMs / 1000) + RalvaroRt.D("z(6p"));
                    }
                }
                else
                {
                    // The parameterless wait lets the asynchronous readers drain the remaining
                    // output after the process exits.
                    proc.WaitForExit();
                }
                lock (stdout)
                {
                    lock (stderr)
                    {
                        return new KeyValuePair<string, string>(stdout.ToString(), stderr.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Lists the value names under one key in the 64-bit registry view. One specific name maps
        /// to a fixed instance string, and every other name gets a prefix. A missing key or any
        /// error gives an empty list.
        /// </summary>
        public static List<string> LocalSqlInstances()
        {
            List<string> list = new List<string>();
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(RalvaroRt.D("")))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames())
                            list.Add(name.Equals(RalvaroRt.D(""), StringComparison.OrdinalIgnoreCase) ? RalvaroRt.D("t") : RalvaroRt.D("t\u0007") + name);
                    }
                }
            }
            catch {}
            return list;
        }

        /// <summary>
        /// Prefers an environment variable and uses the special folder when the variable is unset
        /// or empty.
        /// </summary>
        private static string ProgramFiles64
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(RalvaroRt.D(""));
                return string.IsNullOrEmpty(value) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : value;
            }
        }

        /// <summary>
        /// Falls back to ProgramFiles64 when the x86 variable is unset or empty.
        /// </summary>
        private static string ProgramFilesX86
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(RalvaroRt.D(""));
                return string.IsNullOrEmpty(value) ? ProgramFiles64 : value;
            }
        }

        /// <summary>
        /// True when the current token is in the built-in Administrators role. Any failure counts
        /// as not admin.
        /// </summary>
        private static bool IsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing product type counts as client. Any value other than one literal (ignoring
        /// case) counts as server.
        /// </summary>
        private static bool IsServer()
        {
            string productType = RegStr(RegistryHive.LocalMachine, RalvaroRt.D(""), RalvaroRt.D("\n)7=+<(\t+#5"), RegistryView.Registry64);
            return productType != null && !productType.Equals(RalvaroRt.D("\r26\u0017\n"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the hive in the requested view and reads one value. A missing key or any exception
        /// yields null.
        /// </summary>
        private static object RegVal(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Default)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(path))
                {
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the raw registry value to text, keeping null for a missing value, so callers
        /// can test for absence.
        /// </summary>
        private static string RegStr(RegistryHive hive, string path, string name, RegistryView view = RegistryView.Default)
        {
            object value = RegVal(hive, path, name, view);
            return value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Takes the first regex match in s and parses it with Version.TryParse. Empty input, no
        /// match, or a match that does not parse all give null.
        /// </summary>
        private static Version ParseVer(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            Match m = Regex.Match(s, RalvaroRt.D(""));
            Version ver;
            return m.Success && Version.TryParse(m.Value, out ver) ? ver : null;
        }

        /// <summary>
        /// Maps a release number to a label using thresholds in descending order, so the first
        /// threshold met wins. Example: 461814 is below 528040 but at least 461808, giving the
        /// third label. A positive number below the lowest threshold gives a label containing the
        /// raw number, and 0 gives an unknown label.
        /// </summary>
        private static string DotNetName(int rel)
        {
            if (rel >= 533320) return RalvaroRt.D("nu`wo");
            if (rel >= 528040) return RalvaroRt.D("nu`");
            if (rel >= 461808) return RalvaroRt.D("nuowl");
            if (rel >= 461308) return RalvaroRt.D("nuowo");
            if (rel >= 460798) return RalvaroRt.D("nuo");
            if (rel >= 394802) return RalvaroRt.D("nunwl");
            if (rel > 0) return RalvaroRt.D("nu yv") + rel + RalvaroRt.D("s");
            return RalvaroRt.D("nu y'07");
        }

        /// <summary>
        /// Hashes the whole file and returns the BitConverter hex with a separator literal removed,
        /// in lower case. Any IO error gives null, which leaves PackageSha256 empty.
        /// </summary>
        private static string Sha256(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace(RalvaroRt.D("w"), string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Directory.Move cannot cross volumes, so when the path roots differ, the tree is copied
        /// and the source deleted afterwards.
        /// </summary>
        private static void MoveDir(string from, string to)
        {
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(from)), Path.GetPathRoot(Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(from, to);
                return;
            }
            CopyDir(from, to);
            Directory.Delete(from, true);
        }

        /// <summary>
        /// Recursive copy that overwrites files already present in the destination.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Best-effort cleanup. A missing folder or a failed delete is ignored so error paths are
        /// not masked.
        /// </summary>
        private static void TryDelete(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch {}
        }

        /// <summary>
        /// Returns the first trimmed, non-empty line that starts with none of three prefixes, or
        /// null when there is none, so callers can chain fallbacks with ??.
        /// </summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            return s.Split('\n')
                .Select(x => x.Trim())
                .FirstOrDefault(x => x.Length > 0 && !x.StartsWith(RalvaroRt.D("\u001B/x5719")) && !x.StartsWith(RalvaroRt.D("q")) && !x.StartsWith(RalvaroRt.D("\u001146,3")));
        }

        /// <summary>
        /// Replaces two characters with another and cuts the text to 300 characters plus a marker,
        /// so log messages stay bounded.
        /// </summary>
        private static string Short(string s)
        {
            if (s == null)
                return string.Empty;
            s = s.Replace(RalvaroRt.D("W"), RalvaroRt.D("z")).Replace(RalvaroRt.D("P"), RalvaroRt.D("z"));
            return s.Length > 300 ? s.Substring(0, 300) + RalvaroRt.D("⁼") : s;
        }

        /// <summary>
        /// Marshals the file info and trust data into unmanaged memory, calls WinVerifyTrust with
        /// hwnd -1, and returns its status, where 0 means verified. An exception while marshaling
        /// returns -1. DestroyStructure runs only after StructureToPtr succeeded, freeing the
        /// marshaled path string before the block itself is released.
        /// </summary>
        private static int WinTrust(string path)
        {
            IntPtr filePtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            bool fileMarshaled = false;
            try
            {
                WTFileInfo fileInfo = new WTFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WTFileInfo)), path = path };
                filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
                Marshal.StructureToPtr(fileInfo, filePtr, false);
                fileMarshaled = true;

                // cbStruct carries the marshaled size of each struct. The file pointer links the
                // two blocks, so filePtr must stay allocated until the call returns.
                WTData data = new WTData { cbStruct = (uint)Marshal.SizeOf(typeof(WTData)), ui = 2u, union = 1u, file = filePtr, prov = 4112u };
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(data));
                Marshal.StructureToPtr(data, dataPtr, false);

                return WinVerifyTrust(new IntPtr(-1), new Guid(RalvaroRt.D("")), dataPtr);
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (filePtr != IntPtr.Zero)
                {
                    if (fileMarshaled)
                    {
                        try { Marshal.DestroyStructure(filePtr, typeof(WTFileInfo)); } catch {}
                    }
                    Marshal.FreeHGlobal(filePtr);
                }
                if (dataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataPtr);
            }
        }

        /// <summary>
        /// The sequential layout mirrors the native trust data structure field by field. Reordering
        /// or removing fields would shift offsets and break the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTData
        {
            public uint cbStruct;
            public IntPtr policy;
            public IntPtr sip;
            public uint ui;
            public uint revocation;
            public uint union;
            public IntPtr file;
            public uint state;
            public IntPtr hState;
            public IntPtr url;
            public uint prov;
            public uint uiCtx;
            public IntPtr sig;
        }

        /// <summary>
        /// path is marshaled as a Unicode string pointer, and hFile and known stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTFileInfo
        {
            public uint cbStruct;
            public string path;
            public IntPtr hFile;
            public IntPtr known;
        }
    }
}
