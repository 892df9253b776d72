/*
 * Runs a connectivity check against a table of target hosts and reports the results as log lines,
 * report sections and two CSV files. The table comes from a file parameter, or else from
 * downloaded JSON (cached locally), or else from a bundled data file. Valid rows become records.
 * DNS-mode hosts are resolved concurrently under one deadline, then every distinct IPv4 address
 * and port pair gets one concurrent TCP connect, awaited against a shared timeout. Sockets that
 * connect are passed to a parallel service check. The results are grouped per socket and per IP
 * for the summaries, HTML sections and CSV output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ralvaro.Tools
{
    /// <summary>
    /// Tool subclass whose work is done entirely in Run; the helpers below are private and static,
    /// apart from RunServiceChecks.
    /// </summary>
    [ToolInfo(ToolGroup.Main, 70)]
    public sealed class BaglantiTestTool : Tool
    {
        public override string Id { get { return RalvaroRt.D("8:?5?1(4"); } }

        public override string Name { get { return RalvaroRt.D(""); } }

        /// <summary>
        /// Besides naming the report, this is the file-name prefix for both CSV files that Run
        /// writes into the log directory.
        /// </summary>
        public override string ReportPrefix { get { return RalvaroRt.D("\u0015)38\u0001\u001D=:>2>%?"); } }

        public override string Short { get { return RalvaroRt.D(""); } }

        public override string Detail { get { return RalvaroRt.D(""); } }

        private const string HedeflerUrl = "https://indir.example/hedefler.json";

        /// <summary>
        /// Holds the raw downloaded JSON, not the converted CSV, so a cached copy is re-validated
        /// and reconverted each time it is read back.
        /// </summary>
        private static string HedeflerCacheFile { get { return Path.Combine(Paths.LogDir, RalvaroRt.D("")); } }

        /// <summary>
        /// Returns the target table as CSV text using up to three sources in order: the download,
        /// the cache file, and finally the bundled data file. A source is used only if
        /// HedeflerJsonToCsv accepts it, except the bundled file, which is returned unchecked. Run
        /// then rejects it if it has fewer than two rows. Exceptions from the download and the
        /// cache are caught, so this method reaches the bundled file instead of failing.
        /// </summary>
        private static string LoadHedeflerText(ToolContext ctx)
        {
            try
            {
                string json = Http.GetString(RalvaroRt.D(""), 6);
                string csv = HedeflerJsonToCsv(json);
                if (csv != null)
                {
                    try
                    {
                        // The cache write has its own empty catch, so a write failure never
                        // discards a download that has already converted successfully.
                        Directory.CreateDirectory(Paths.LogDir);
                        File.WriteAllText(HedeflerCacheFile, json, new UTF8Encoding(false));
                    }
                    catch { }
                    ctx.Info(5, RalvaroRt.D(""));
                    return csv;
                }
                // Reached when the download succeeded but its JSON did not have the expected
                // shape; control falls through to the cache.
                ctx.Warn(5, RalvaroRt.D(""));
            }
            catch (Exception ex)
            {
                ctx.Warn(5, RalvaroRt.D("") + ex.Message + RalvaroRt.D(""));
            }
            // Any failure while reading or converting the cache is ignored, and the method moves
            // on to the bundled data file.
            try
            {
                if (File.Exists(HedeflerCacheFile))
                {
                    string csv2 = HedeflerJsonToCsv(File.ReadAllText(HedeflerCacheFile, Encoding.UTF8));
                    if (csv2 != null)
                    {
                        ctx.Info(5, RalvaroRt.D(""));
                        return csv2;
                    }
                }
            }
            catch { }
            ctx.Info(5, RalvaroRt.D(""));
            return Paths.ReadDataFile(RalvaroRt.D("2><<839/|0#'"));
        }

        /// <summary>
        /// Converts the target JSON into semicolon-separated text with a header line and one line
        /// per target, or returns null so the caller tries the next source. Null is returned for
        /// blank input, a root that is not an object, a version other than 1, a missing or empty
        /// targets array, or an array in which no item has a host.
        /// </summary>
        private static string HedeflerJsonToCsv(string jsonText)
        {
            if (string.IsNullOrWhiteSpace(jsonText)) return null;
            // A leading byte-order mark is trimmed first, so a cache file written with one still
            // parses.
            Dictionary<string, object> root = Json.Obj(Json.Parse(jsonText.TrimStart('\uFEFF')));
            if (root == null) return null;
            int version;
            // The TryParse result is not checked; a missing or non-numeric version leaves version
            // at 0, which the next line rejects.
            int.TryParse(Json.Str(root, RalvaroRt.D("\t80<3>")), out version);
            if (version != 1) return null;
            object targetsVal;
            if (!root.TryGetValue(RalvaroRt.D("\u0012><<839/"), out targetsVal)) return null;
            object[] arr = Json.Arr(targetsVal);
            if (arr == null || arr.Length == 0) return null;

            StringBuilder sb = new StringBuilder();
            // Appended once before the items; Run treats the first parsed row as the column names.
            sb.Append(RalvaroRt.D(""));
            int n = 0;
            foreach (object item in arr)
            {
                Dictionary<string, object> o = Json.Obj(item);
                if (o == null) continue;
                // A missing key becomes an empty string. Semicolons become commas and CR or LF
                // become spaces, so a value can neither add a column nor break a line. For
                // example, "a;b\nc" becomes "a,b c".
                Func<string, string> field = k => (Json.Str(o, k) ?? string.Empty).Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ').Trim();
                string host = field(RalvaroRt.D("\u001B797\u001F;5"));
                // Items without a host are skipped and not counted, so an array holding only such
                // items yields null.
                if (host.Length == 0) continue;
                // Writes seven fields per line with the host in the second column, then ends the
                // row.
                sb.Append(field(RalvaroRt.D("\u0013?"))).Append(';').Append(host).Append(';').Append(field(RalvaroRt.D("\u0013\u000B"))).Append(';').Append(field(RalvaroRt.D("\n4*-"))).Append(';')
                  .Append(field(RalvaroRt.D("\u001B8122>1<"))).Append(';').Append(field(RalvaroRt.D("\u00174<<"))).Append(';').Append(field(RalvaroRt.D("\n)7-1431"))).Append(RalvaroRt.D("WQ"));
                n++;
            }
            return n > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Ordinal, case-insensitive comparer shared by header matching, host de-duplication and
        /// every dictionary keyed by host or by address and port.
        /// </summary>
        private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// One validated input row. Ports holds at least one distinct value from 1 to 65535. Mode
        /// is one of two normalized values, and FixedIP is validated only when the row uses fixed
        /// mode.
        /// </summary>
        private sealed class Rec
        {
            public string Host;

            public string FixedIP;

            public string Mode;

            public string Description;

            public string Protocol;

            public string CheckPath;

            public List<int> Ports;
        }

        /// <summary>
        /// One host, IP and port combination. Key joins the IP and the port and links the entry to
        /// its Probe. Rows whose hosts share an address produce several entries with the same Key.
        /// </summary>
        private sealed class Entry
        {
            public string Host;

            public string IP;

            public string Key;

            public string Mode;

            public string Description;

            public string Protocol;

            public string CheckPath;

            public int Port;
        }

        /// <summary>
        /// One TCP connect attempt per distinct address and port Key. Client, Async and Clock are
        /// live only while probing; CloseProbe clears the first two and copies the elapsed time
        /// into Ms.
        /// </summary>
        private sealed class Probe
        {
            public string IP;

            public int Port;

            public string State = RalvaroRt.D("");

            public string Detail = string.Empty;

            public long Ms;

            public TcpClient Client;

            /// <summary>
            /// Result of BeginConnect; its wait handle is what the timeout loop blocks on.
            /// </summary>
            public IAsyncResult Async;

            /// <summary>
            /// Started just before BeginConnect and stopped by the connect callback, so Ms reflects
            /// connect time rather than how long the loop took to reach this probe.
            /// </summary>
            public Stopwatch Clock;
        }

        /// <summary>
        /// Result for one address and port, merging every entry that shares it. Hosts, Descriptions
        /// and Mappings hold de-duplicated entry text joined into one string.
        /// </summary>
        private sealed class SocketRow
        {
            public string IP;

            public string State;

            public string Detail;

            public string Hosts;

            public string Descriptions;

            public string Mappings;

            public int Port;

            public long Ms;

            public List<Entry> Items;
        }

        /// <summary>
        /// Per-address roll-up of SocketRows. A port goes into OpenPorts when its State is the open
        /// marker and into FailedPorts otherwise, so timeouts and errors both count as failed.
        /// </summary>
        private sealed class IpRow
        {
            public string IP;

            public string OpenPorts;

            public string FailedPorts;

            public string PortStates;

            public string Hosts;

            public string Descriptions;

            public string Mappings;

            public List<SocketRow> Ports;

            public List<Entry> Items;
        }

        /// <summary>
        /// One service-check result for a host on an open socket.
        /// </summary>
        private sealed class SvcRow
        {
            public string Host;

            public string IP;

            public string Description;

            public int Port;

            public ServiceResult Result;
        }

        /// <summary>
        /// Validates parameters, loads and parses the table, builds records, resolves DNS, probes
        /// TCP, runs service checks, then reports. The first argument of each ctx call rises
        /// through the run and serves as progress, as the computed pct values show. Early errors
        /// return without producing any report section or CSV.
        /// </summary>
        public override void Run(ToolContext ctx)
        {
            ctx.Info(5, RalvaroRt.D(""));

            int tcpMs;
            // A missing or unparsable value becomes -1, which the range check below rejects.
            if (!int.TryParse(ctx.Param(RalvaroRt.D(".8(\r7292''\u001D\""), RalvaroRt.D("hnhi")), out tcpMs)) tcpMs = -1;
            int dnsMs;
            if (!int.TryParse(ctx.Param(RalvaroRt.D(">5+\r7292''\u001D\""), RalvaroRt.D("ikhi")), out dnsMs)) dnsMs = -1;
            // Both timeouts must be between 100 and 30000; they are used as milliseconds in
            // WaitOne.
            if (tcpMs < 100 || tcpMs > 30000 || dnsMs < 100 || dnsMs > 30000)
            {
                ctx.Error(5, RalvaroRt.D(""));
                return;
            }

            string txt;
            // An empty value means the table comes from LoadHedeflerText instead of a local file.
            string file = ctx.Param(RalvaroRt.D(".:*>;+\u001A4>6"), string.Empty);
            try
            {
                if (!string.IsNullOrWhiteSpace(file))
                {
                    if (!File.Exists(file))
                    {
                        ctx.Error(5, RalvaroRt.D("") + file);
                        return;
                    }
                    txt = File.ReadAllText(file, Encoding.UTF8);
                }
                else
                {
                    txt = LoadHedeflerText(ctx);
                }
            }
            catch (Exception ex)
            {
                ctx.Error(5, RalvaroRt.D("") + ex.Message);
                return;
            }

            // A leading byte-order mark is removed so the first header name can match.
            if (txt.Length > 0 && txt[0] == '\uFEFF') txt = txt.Substring(1);
            // The delimiter is chosen from the first line only: a semicolon anywhere there selects
            // ';', otherwise ','. For example, "a;b,c" selects ';'. Text produced by
            // HedeflerJsonToCsv is therefore read with ';'.
            string firstLine = txt.Split(new[] { '\n' }, 2)[0].TrimEnd('\r');
            char delim = firstLine.IndexOf(';') >= 0 ? ';' : ',';
            // At least one header row and one data row are required.
            List<string[]> table = BaglantiCsv.Parse(txt, delim);
            if (table.Count < 2)
            {
                ctx.Error(5, RalvaroRt.D(""));
                return;
            }

            string[] headers = table[0];
            // Two accepted layouts. A layout matches when all six of its names appear among the
            // headers in any order and case; extra columns are ignored. The first layout is tested
            // first, so headers containing both sets are read as the first layout.
            string[] excelHeaders = { RalvaroRt.D("\u0013\u001F"), RalvaroRt.D("\u001B797\u001F;5"), RalvaroRt.D("\u0013\u000B"), RalvaroRt.D("\n4*-"), RalvaroRt.D("\u001B8122>1<"), RalvaroRt.D("\u00174<<") };
            string[] listHeaders = { RalvaroRt.D("\t4-+=:\u000E2%"), RalvaroRt.D("\u00124+-"), RalvaroRt.D("\u001F#(<=+99\u001B\u0003"), RalvaroRt.D("\n4*--"), RalvaroRt.D("\u001E>+:,6,);<>"), RalvaroRt.D("\u00174<<") };
            string mode;
            if (excelHeaders.All(h => headers.Contains(h, Ci))) mode = RalvaroRt.D("\u001F#;<2");
            else if (listHeaders.All(h => headers.Contains(h, Ci))) mode = RalvaroRt.D("\u001F(30");
            else
            {
                ctx.Error(5, RalvaroRt.D("") + string.Join(RalvaroRt.D("v{"), headers) + RalvaroRt.D("t{\u001A<53937=jq") + string.Join(RalvaroRt.D("a{"), excelHeaders));
                return;
            }
            // Selects, for each field, which of the two column names the lookups below use.
            bool excel = mode == RalvaroRt.D("\u001F#;<2");

            // Finds the column by name on every call, with the first duplicate header winning. It
            // returns an empty string for a missing column or a row shorter than the header.
            Func<string[], string, string> col = (row, name) =>
            {
                int idx = Array.FindIndex(headers, h => Ci.Equals(h, name));
                return idx >= 0 && idx < row.Length ? (row[idx] ?? string.Empty) : string.Empty;
            };

            List<string[]> dataRows = table.Skip(1).ToList();
            // Optional case-insensitive regex filter, matched against the host column and the
            // description column joined by a separator. A row is kept if either text matches, and
            // an invalid pattern ends the run.
            string hostRe = (ctx.Param(RalvaroRt.D("2><<8"), string.Empty) ?? string.Empty).Trim();
            if (hostRe.Length > 0)
            {
                Regex hrx;
                try { hrx = new Regex(hostRe, RegexOptions.IgnoreCase); }
                catch (Exception ex) { ctx.Error(5, RalvaroRt.D("") + ex.Message); return; }
                dataRows = dataRows.Where(t => hrx.IsMatch(col(t, excel ? RalvaroRt.D("\u001B797\u001F;5") : RalvaroRt.D("\u00124+-")) + RalvaroRt.D("z") + col(t, excel ? RalvaroRt.D("\u001B8122>1<") : RalvaroRt.D("\u001E>+:,6,);<>")))).ToList();
                ctx.Info(5, RalvaroRt.D("") + hostRe + RalvaroRt.D("zvfy") + dataRows.Count + RalvaroRt.D("z09 ů+"));
                // When the filter leaves no rows, the run stops with a warning and writes no
                // report.
                if (dataRows.Count == 0)
                {
                    ctx.Warn(5, RalvaroRt.D(""));
                    return;
                }
            }
            // Captured once, so the log header and the report section show the same start time.
            DateTime now = DateTime.Now;
            ctx.Info(6, RalvaroRt.D(""));
            ctx.Info(6, RalvaroRt.D("") + mode + RalvaroRt.D("") + delim);
            ctx.Info(6, string.Format(RalvaroRt.D(""), now, dataRows.Count, tcpMs));
            ctx.Info(6, RalvaroRt.D(""));

            List<Rec> records = new List<Rec>();
            List<string> errors = new List<string>();
            List<string> neededHosts = new List<string>();
            Regex hostOk = new Regex(RalvaroRt.D(""));
            foreach (string[] row in dataRows)
            {
                string host = col(row, excel ? RalvaroRt.D("\u001B797\u001F;5") : RalvaroRt.D("\u00124+-")).Trim();
                string fixedIP = col(row, excel ? RalvaroRt.D("\u0013\u000B") : RalvaroRt.D("\u001F#(<=+99\u001B\u0003")).Trim();
                string modeStr = col(row, RalvaroRt.D("\u00174<<")).Trim();
                // Mode is compared case-insensitively, and the mode column has the same name in
                // both layouts.
                bool fixMode = Ci.Equals(modeStr, RalvaroRt.D("\u001C2 <:"));
                bool dnsMode = Ci.Equals(modeStr, RalvaroRt.D("\u000E.67;3"));
                // A rejected row is noted in errors and skipped; the run continues with the
                // remaining rows.
                if (!hostOk.IsMatch(host) || (!fixMode && !dnsMode))
                {
                    errors.Add(RalvaroRt.D("") + host);
                    continue;
                }
                // Fixed mode requires an IPv4 literal, because probes use InterNetwork sockets.
                // Each DNS-mode host is queued for lookup only once, regardless of letter case.
                if (fixMode)
                {
                    IPAddress chk;
                    if (!IPAddress.TryParse(fixedIP, out chk) || chk.AddressFamily != AddressFamily.InterNetwork)
                    {
                        errors.Add(RalvaroRt.D("") + host + RalvaroRt.D("ztx") + fixedIP);
                        continue;
                    }
                }
                else if (!neededHosts.Contains(host, Ci)) neededHosts.Add(host);

                List<int> ports = new List<int>();
                string portText = col(row, excel ? RalvaroRt.D("\n4*-") : RalvaroRt.D("\n4*--"));
                // Pieces are split by a regex separator, and empty pieces are dropped. An invalid
                // piece adds an error but does not reject the row. Duplicates keep their first
                // position. For example, the pieces 80, 443, 80 and 70000 give the ports [80, 443]
                // and one error.
                foreach (string part in Regex.Split(portText, RalvaroRt.D("")).Where(p => p.Length > 0))
                {
                    int p;
                    if (!int.TryParse(part, out p) || p < 1 || p > 65535) errors.Add(RalvaroRt.D("") + host + RalvaroRt.D("ztx") + part);
                    else if (!ports.Contains(p)) ports.Add(p);
                }
                // A row with no valid port is rejected as a whole.
                if (ports.Count == 0)
                {
                    errors.Add(RalvaroRt.D("\n4*-~=)1'=1<73ťoj") + host);
                    continue;
                }
                // Mode is stored as the canonical value for later comparisons. Protocol and
                // CheckPath are empty when their columns are absent.
                records.Add(new Rec
                {
                    Host = host,
                    FixedIP = fixedIP,
                    Mode = fixMode ? RalvaroRt.D("\u001C2 <:") : RalvaroRt.D("\u000E.67;3"),
                    Ports = ports,
                    Description = col(row, excel ? RalvaroRt.D("\u001B8122>1<") : RalvaroRt.D("\u001E>+:,6,);<>")).Trim(),
                    Protocol = col(row, RalvaroRt.D("\n)7-1431")).Trim(),
                    CheckPath = col(row, RalvaroRt.D("\u001146-,00\u0004=?%")).Trim()
                });
            }
            // With no usable record the run stops and shows only the first error.
            if (records.Count == 0)
            {
                ctx.Error(15, RalvaroRt.D("") + errors.FirstOrDefault());
                return;
            }
            ctx.Info(15, RalvaroRt.D("") + records.Count + RalvaroRt.D("z<=¾;-04r;5531z"));

            // All lookups start before any is awaited, each with its own stopwatch, so the whole
            // phase takes roughly dnsMs instead of dnsMs per host.
            Dictionary<string, Tuple<IAsyncResult, Stopwatch>> lookups = new Dictionary<string, Tuple<IAsyncResult, Stopwatch>>(Ci);
            foreach (string h in neededHosts)
                try { lookups[h] = Tuple.Create(Dns.BeginGetHostAddresses(h, null, null), Stopwatch.StartNew()); }
                catch (Exception ex) { errors.Add(RalvaroRt.D("") + h + RalvaroRt.D("zax") + ex.GetBaseException().Message); }
            Dictionary<string, List<string>> resolved = new Dictionary<string, List<string>>(Ci);
            HashSet<string> timedOut = new HashSet<string>(Ci);
            // Each wait is the lookup's remaining budget, floored at 0. For example, with dnsMs =
            // 2000 and a lookup started 1500 ms ago, the wait is 500 ms. A negative remainder
            // becomes WaitOne(0), which only checks for completion.
            foreach (string h in lookups.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase).ToList())
            {
                Tuple<IAsyncResult, Stopwatch> look = lookups[h];
                try
                {
                    int wait = (int)Math.Max(0, dnsMs - look.Item2.ElapsedMilliseconds);
                    if (!look.Item1.AsyncWaitHandle.WaitOne(wait, false))
                    {
                        // A timed-out host gets an empty address list. The continue still runs the
                        // finally block, which stops that host's stopwatch.
                        resolved[h] = new List<string>();
                        timedOut.Add(h);
                        continue;
                    }
                    // Only IPv4 addresses are kept, as distinct strings, so a host that returns
                    // only IPv6 addresses ends up with an empty list and an error.
                    resolved[h] = Dns.EndGetHostAddresses(look.Item1).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).Distinct().ToList();
                    if (resolved[h].Count == 0) errors.Add(RalvaroRt.D("") + h + RalvaroRt.D(""));
                }
                catch (Exception ex)
                {
                    // Any lookup failure also leaves an empty list, so that host produces no TCP
                    // targets.
                    errors.Add(RalvaroRt.D("") + h + RalvaroRt.D("zax") + ex.GetBaseException().Message);
                    resolved[h] = new List<string>();
                }
                finally { look.Item2.Stop(); }
                if (timedOut.Contains(h)) continue;
                List<string> ok = resolved[h];
                if (ok.Count > 0) ctx.Info(25, RalvaroRt.D("\u001E\u0015\u000By") + h + RalvaroRt.D("`{") + string.Join(RalvaroRt.D("v{"), ok));
                else ctx.Error(25, RalvaroRt.D("\u001E\u0015\u000By") + h + RalvaroRt.D(""));
            }

            ctx.Info(30, RalvaroRt.D(""));
            List<Entry> tcpTargets = new List<Entry>();
            Dictionary<string, Probe> probes = new Dictionary<string, Probe>(Ci);
            foreach (Rec rec in records)
            {
                List<string> ips;
                // Fixed mode probes its single configured address. A DNS-mode host missing from
                // resolved, because its lookup could not even start, gets no addresses.
                if (rec.Mode == RalvaroRt.D("\u001C2 <:")) ips = new List<string> { rec.FixedIP };
                else if (!resolved.TryGetValue(rec.Host, out ips)) ips = new List<string>();
                foreach (string ip in ips)
                {
                    if (string.IsNullOrEmpty(ip)) continue;
                    foreach (int port in rec.Ports)
                    {
                        // The same address and port coming from different rows share one Probe
                        // while each row keeps its own Entry. For example, two hosts resolving to
                        // one IP on port 443 give two entries and one probe.
                        string key = ip + RalvaroRt.D("`") + port;
                        tcpTargets.Add(new Entry { Host = rec.Host, IP = ip, Port = port, Key = key, Mode = rec.Mode, Description = rec.Description, Protocol = rec.Protocol, CheckPath = rec.CheckPath });
                        if (!probes.ContainsKey(key)) probes[key] = new Probe { IP = ip, Port = port };
                    }
                }
            }

            List<Probe> sortedProbes = probes.Values.OrderBy(p => p.IP, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Port).ToList();
            ctx.Info(35, string.Format(RalvaroRt.D(""), sortedProbes.Count, tcpTargets.Count));
            // All connects are started before any is awaited, so they run concurrently and the
            // timeout below is shared.
            foreach (Probe probe in sortedProbes)
            {
                probe.Clock = Stopwatch.StartNew();
                try
                {
                    probe.Client = new TcpClient(AddressFamily.InterNetwork);
                    // The IP is either a validated IPv4 literal or the output of
                    // IPAddress.ToString, so Parse receives a well-formed address. Any exception
                    // from socket creation or the connect start is stored in State and Detail.
                    probe.Async = probe.Client.BeginConnect(IPAddress.Parse(probe.IP), probe.Port, ar => probe.Clock.Stop(), null);
                }
                catch (Exception ex)
                {
                    probe.State = RalvaroRt.D("");
                    probe.Detail = ex.GetBaseException().Message;
                }
            }

            ctx.Info(40, RalvaroRt.D(""));
            int probesDone = 0;
            try
            {
                foreach (Probe probe in sortedProbes)
                {
                    // Cancellation is checked between probes. Throwing leaves the loop, and the
                    // outer finally still closes every client.
                    ctx.Cancel.ThrowIfCancellationRequested();
                    probesDone++;
                    try
                    {
                        // Decides from State whether this probe has a pending connect to wait for.
                        if (probe.State == RalvaroRt.D(""))
                        {
                            // The budget is measured from each probe's own start. Since all probes
                            // start together, later probes usually wait less. For example, with
                            // tcpMs = 3000 and a start 2800 ms ago, the wait is 200 ms.
                            int wait = (int)Math.Max(0, tcpMs - probe.Clock.ElapsedMilliseconds);
                            if (!probe.Async.AsyncWaitHandle.WaitOne(wait, false))
                            {
                                probe.State = RalvaroRt.D("");
                                probe.Detail = RalvaroRt.D("");
                            }
                            else
                            {
                                // EndConnect throws when the connection was refused or failed. The
                                // catch below stores the innermost exception message as Detail.
                                probe.Client.EndConnect(probe.Async);
                                probe.State = RalvaroRt.D("\u0015\u0010");
                                probe.Detail = RalvaroRt.D("");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        probe.State = RalvaroRt.D("");
                        probe.Detail = ex.GetBaseException().Message;
                    }
                    finally { CloseProbe(probe); }

                    // Maps probing progress onto the range 40 to 90. For example, probe 5 of 10
                    // gives 40 + floor(25) = 65.
                    int pct = 40 + (int)Math.Floor((50.0 * probesDone) / Math.Max(1, sortedProbes.Count));
                    string line = string.Format(RalvaroRt.D("ž?3zû%Ş=zƺ)z/x1.§19z9nd"), probesDone, sortedProbes.Count, probe.State, probe.IP, probe.Port, probe.Ms);
                    if (probe.State == RalvaroRt.D("\u0015\u0010")) ctx.Ok(pct, line);
                    else ctx.Info(pct, line);
                }
            }
            finally { foreach (Probe probe in sortedProbes) CloseProbe(probe); }

            // Service checks run only for sockets whose probe reached the open state.
            List<SvcRow> svcAll = RunServiceChecks(ctx, tcpTargets, probes, records);
            List<SvcRow> svcFails = svcAll.Where(x => x.Result.State == RalvaroRt.D("")).ToList();

            // Every Key received a Probe when the targets were built, so probes[g.Key] always
            // exists. Duplicate host and description pairs are merged, and the rows are ordered by
            // IpKey and then by port.
            List<SocketRow> socketRows = tcpTargets.GroupBy(e => e.Key, Ci).Select(g =>
            {
                List<Entry> items = UniqueByHostDesc(g);
                Probe probe = probes[g.Key];
                return new SocketRow
                {
                    IP = probe.IP,
                    Port = probe.Port,
                    State = probe.State,
                    Ms = probe.Ms,
                    Detail = probe.Detail,
                    Hosts = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Host).Distinct()),
                    Descriptions = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Description).Distinct()),
                    Mappings = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Host + RalvaroRt.D("zvx") + x.Description)),
                    Items = items
                };
            }).OrderBy(s => IpKey(s.IP), StringComparer.Ordinal).ThenBy(s => s.Port).ToList();

            // Rolls socket rows up per address, with ports in ascending order and entries merged
            // across those ports.
            List<IpRow> addrRows = socketRows.GroupBy(s => s.IP, Ci).Select(g =>
            {
                List<SocketRow> ordered = g.OrderBy(s => s.Port).ToList();
                List<Entry> items = UniqueByHostDesc(ordered.SelectMany(s => s.Items));
                return new IpRow
                {
                    IP = g.Key,
                    OpenPorts = string.Join(RalvaroRt.D("v{"), ordered.Where(s => s.State == RalvaroRt.D("\u0015\u0010")).Select(s => s.Port.ToString())),
                    FailedPorts = string.Join(RalvaroRt.D("v{"), ordered.Where(s => s.State != RalvaroRt.D("\u0015\u0010")).Select(s => s.Port.ToString())),
                    PortStates = string.Join(RalvaroRt.D("z'x"), ordered.Select(s => RalvaroRt.D("z") + s.Port + RalvaroRt.D("`{") + s.State + RalvaroRt.D("zs") + s.Ms + RalvaroRt.D("z6+p"))),
                    Hosts = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Host).Distinct()),
                    Descriptions = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Description).Distinct()),
                    Mappings = string.Join(RalvaroRt.D("z'x"), items.Select(x => x.Host + RalvaroRt.D("zvx") + x.Description)),
                    Ports = ordered,
                    Items = items
                };
            }).OrderBy(r => IpKey(r.IP), StringComparer.Ordinal).ToList();

            // Any state other than the open marker counts as a socket failure, including timeouts,
            // connect errors and start-up errors.
            List<SocketRow> socketFails = socketRows.Where(s => s.State != RalvaroRt.D("\u0015\u0010")).ToList();
            string summary = string.Format(RalvaroRt.D("ž1:z,Ɣù#8z3Ő1á z(Ħz *ú"), addrRows.Count, socketRows.Count, socketFails.Count, svcFails.Count, errors.Count);
            // The summary is logged as an error when any socket, service check or input row
            // failed.
            if (socketFails.Count > 0 || errors.Count > 0 || svcFails.Count > 0) ctx.Error(92, summary);
            else ctx.Ok(92, summary);

            ctx.Info(92, RalvaroRt.D(""));
            if (socketFails.Count == 0 && errors.Count == 0 && svcFails.Count == 0) ctx.Ok(92, RalvaroRt.D("\u0012:,8~&36|"));
            foreach (SvcRow fail in svcFails)
                ctx.Error(93, string.Format(RalvaroRt.D("ºá¼N{{ {0}/{1}`{2}zs8i -n:3l*)mȫ"), fail.Host, fail.IP, fail.Port, fail.Description, fail.Result.Detail));
            foreach (string line in errors) ctx.Error(93, RalvaroRt.D("{zyy") + line);
            // For each address with failed ports, logs one error line with the states and details
            // and one info line with the descriptions.
            foreach (IpRow row in addrRows.Where(r => r.FailedPorts.Length > 0))
            {
                string failPorts = string.Join(RalvaroRt.D("z'x"), row.Ports.Where(s => s.State != RalvaroRt.D("\u0015\u0010")).Select(s => RalvaroRt.D("z") + s.Port + RalvaroRt.D("`{") + s.State + RalvaroRt.D("zvx") + s.Detail));
                ctx.Error(93, string.Format(RalvaroRt.D("ºá¼ {0}vx {1} vx {2}"), row.IP, row.FailedPorts, failPorts));
                ctx.Info(93, string.Format(RalvaroRt.D("{zyyf{ {0}vx {1} vx {2}"), row.IP, row.FailedPorts, row.Descriptions));
            }

            ctx.Info(94, RalvaroRt.D(""));
            ctx.Info(94, RalvaroRt.D(""));
            // Per-address overview; an address with any failed port is logged as info instead of
            // ok.
            foreach (IpRow row in addrRows)
            {
                string line = string.Format(RalvaroRt.D("º5¼z6í =í:z36§z/z,__#= { } { } { }"), row.IP, row.OpenPorts.Length > 0 ? row.OpenPorts : RalvaroRt.D("w"), row.FailedPorts.Length > 0 ? row.FailedPorts : RalvaroRt.D("w"), row.Hosts);
                if (row.FailedPorts.Length > 0) ctx.Info(95, line);
                else ctx.Ok(95, line);
            }

            // listFail counts addresses rather than sockets, so anyFail mixes input errors,
            // service failures and failing addresses.
            int listFail = addrRows.Count(r => r.FailedPorts.Length > 0);
            List<SvcRow> svcNotFound = svcAll.Where(x => x.Result.State == RalvaroRt.D("")).ToList();
            int anyFail = errors.Count + svcFails.Count + listFail;
            int anyNotFound = svcNotFound.Count;

            string htmlSnippet;
            // The HTML snippet lists problems when anything failed or some service landed in the
            // svcNotFound group. In the second case only, it is rendered with the milder colour
            // set.
            if (anyFail > 0 || anyNotFound > 0)
            {
                // Each row is HTML-encoded with Report.Enc before it is embedded in the markup.
                List<string> rows = new List<string>();
                foreach (string line in errors) rows.Add(Report.Enc(line));
                foreach (SvcRow f in svcFails) rows.Add(Report.Enc(RalvaroRt.D("") + f.Host + RalvaroRt.D("zs") + f.IP + RalvaroRt.D("`") + f.Port + RalvaroRt.D("s{⁌y") + f.Result.Detail));
                foreach (IpRow row in addrRows.Where(r => r.FailedPorts.Length > 0))
                    rows.Add(Report.Enc(RalvaroRt.D("") + row.IP + RalvaroRt.D("ztx") + row.FailedPorts + RalvaroRt.D("zs") + row.Hosts + RalvaroRt.D("s")));
                foreach (SvcRow n in svcNotFound) rows.Add(Report.Enc(RalvaroRt.D("") + n.Host + RalvaroRt.D("zs") + n.IP + RalvaroRt.D("`") + n.Port + RalvaroRt.D("s{⁌y") + n.Result.Detail));

                bool bad = anyFail > 0;
                string color = bad ? RalvaroRt.D("") : RalvaroRt.D("");
                string accent = bad ? RalvaroRt.D("") : RalvaroRt.D("");
                string borderCol = bad ? RalvaroRt.D("") : RalvaroRt.D("y\u0019ko\u001Col");
                string tagCol = bad ? RalvaroRt.D("ymih\u001Fni") : RalvaroRt.D("ym\u001Am\u001Fol");
                string tagTxt = bad ? RalvaroRt.D("") + anyFail + RalvaroRt.D("z(7++1") + (anyNotFound > 0 ? RalvaroRt.D("zpx") + anyNotFound + RalvaroRt.D("") : string.Empty) + RalvaroRt.D("") : RalvaroRt.D("⛺{") + anyNotFound + RalvaroRt.D("");

                // At most 15 rows are shown, followed by a count of the rest. For example, 20 rows
                // show 15 plus a remainder of 5.
                htmlSnippet = RalvaroRt.D("") + color + RalvaroRt.D("a97+::.gc#(q%88<.k") + accent + RalvaroRt.D("") + borderCol + RalvaroRt.D("a8751-f") + tagCol + RalvaroRt.D("a+9=:62:hb`!.wea:3s+!=((0n2 \".16@M\u0008\u0001E\u0012\u001D\u000F\u0015\u001A\u001EKFWDU[Y\u0018\u0011LQP\u000F\\") + tagTxt + RalvaroRt.D("ft:gb*0}!')=3jv8+9/  uz=:cpavgu}\n\u0003C\t\u001F\u001B\u0018\u0014\u001C\u0014JATI") + string.Join(string.Empty, rows.Take(15).Select(l => RalvaroRt.D("f71g") + l + RalvaroRt.D("ft40`"))) + (rows.Count > 15 ? RalvaroRt.D("") + (rows.Count - 15) + RalvaroRt.D("") : string.Empty) + RalvaroRt.D("");
            }
            else
            {
                htmlSnippet = RalvaroRt.D("");
            }

            // Combines the snippet with the start time and the record, address, socket, failure,
            // not-found and error counts.
            ctx.AddSection(RalvaroRt.D(""),
                htmlSnippet + RalvaroRt.D("f+f") + Report.Enc(now.ToString(RalvaroRt.D(""))) + RalvaroRt.D("zìx") + records.Count + RalvaroRt.D("z3==;9|êr") + addrRows.Count + RalvaroRt.D("") + socketRows.Count + RalvaroRt.D("") + socketFails.Count + RalvaroRt.D("") + svcNotFound.Count + RalvaroRt.D("") + errors.Count + RalvaroRt.D(""));

            // Per-address table. The row class depends on failed ports, and the failed column
            // lists each failing port with its state and any detail.
            ctx.AddTabSection(RalvaroRt.D(""), Report.Table(
                new[] { RalvaroRt.D("\u0013\u000B"), RalvaroRt.D(""), RalvaroRt.D(""), RalvaroRt.D("\u001B797~>813!šq 2t&/9> =#)?") },
                addrRows.Select(r => new KeyValuePair<string, string[]>(r.FailedPorts.Length > 0 ? RalvaroRt.D("8:<") : RalvaroRt.D("50"),
                    new[] { r.IP, r.OpenPorts.Length > 0 ? r.OpenPorts : RalvaroRt.D("w"), string.Join(RalvaroRt.D("v{"), r.Ports.Where(s => s.State != RalvaroRt.D("\u0015\u0010")).Select(s => s.Port + RalvaroRt.D("z") + s.State + (string.IsNullOrEmpty(s.Detail) ? string.Empty : RalvaroRt.D("zs") + s.Detail + RalvaroRt.D("s")))), string.Join(RalvaroRt.D("z'x"), r.Items.Select(x => x.Host + RalvaroRt.D("z⁏x") + x.Description)) }))));

            // Service table, with the row class chosen by the result state and the readable state
            // produced by StateText.
            ctx.AddTabSection(RalvaroRt.D(""),
                RalvaroRt.D("") + Report.Table(
                new[] { RalvaroRt.D("\u001B797~>8Ŭ"), RalvaroRt.D("\u0013\u000Bb\t1-("), RalvaroRt.D("\n)7-1431"), RalvaroRt.D("\t46,¹"), RalvaroRt.D("\u001B\"*Ũ0+ŭ"), RalvaroRt.D("\t§*<") },
                svcAll.Select(x => new KeyValuePair<string, string[]>(
                    x.Result.State == RalvaroRt.D("") ? RalvaroRt.D("8:<") : x.Result.State == RalvaroRt.D("") ? RalvaroRt.D("-:*7") : x.Result.State == RalvaroRt.D("\u0015\u0010") ? RalvaroRt.D("50") : string.Empty,
                    new[] { x.Host + RalvaroRt.D("z⁏x") + x.Description, x.IP + RalvaroRt.D("`") + x.Port, x.Result.Protocol, StateText(x.Result.State), x.Result.Detail, x.Result.Ms + RalvaroRt.D("z6+") }))));

            // Writes one CSV line per service result, with every field quoted through
            // BaglantiCsv.Q, in UTF-8 with a byte-order mark. A write failure only logs a warning.
            try
            {
                StringBuilder csv = new StringBuilder();
                csv.Append(string.Join(RalvaroRt.D("a"), new[] { RalvaroRt.D("\u00124+-"), RalvaroRt.D("\u0013\u000B"), RalvaroRt.D("\n4*-"), RalvaroRt.D("\n)7-1<31"), RalvaroRt.D("\t/9-;"), RalvaroRt.D("\u0012/,)\r+=)' "), RalvaroRt.D("\u001E>,873"), RalvaroRt.D("\u0017("), RalvaroRt.D("\u001E>+:,6,);<>") }.Select(h => BaglantiCsv.Q(h)))).Append(RalvaroRt.D("WQ"));
                foreach (SvcRow x in svcAll)
                    csv.Append(string.Join(RalvaroRt.D("a"), new[] { x.Host, x.IP, x.Port.ToString(), x.Result.Protocol, x.Result.State, x.Result.HttpStatus.ToString(), x.Result.Detail, x.Result.Ms.ToString(), x.Description }.Select(BaglantiCsv.Q))).Append(RalvaroRt.D("WQ"));
                File.WriteAllText(Path.Combine(ctx.LogDir, ReportPrefix + RalvaroRt.D("\u0005") + ctx.Stamp + RalvaroRt.D("\u0005(=+(6/s1 &")), csv.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex) { ctx.Warn(97, RalvaroRt.D("") + ex.Message); }

            // A second CSV with one line per address, using the joined fields of IpRow. It is
            // named from the same prefix and stamp as the detail CSV.
            string summaryCsv = Path.Combine(ctx.LogDir, ReportPrefix + RalvaroRt.D("\u0005") + ctx.Stamp + RalvaroRt.D("t8+/"));
            try
            {
                StringBuilder csv = new StringBuilder();
                string[] headers2 = { RalvaroRt.D("\u0013\u000B"), RalvaroRt.D("\u0015+=7\u000E0.)!"), RalvaroRt.D("\u001C:15;;\u000C2 '#"), RalvaroRt.D("\n4*-\r+=)7 "), RalvaroRt.D("\u00124+--"), RalvaroRt.D("\u001E>+:,6,);<>\""), RalvaroRt.D("\u0017:()71;.") };
                csv.Append(string.Join(RalvaroRt.D("a"), headers2.Select(BaglantiCsv.Q))).Append(RalvaroRt.D("WQ"));
                foreach (IpRow row in addrRows)
                    csv.Append(string.Join(RalvaroRt.D("a"), new[] { row.IP, row.OpenPorts, row.FailedPorts, row.PortStates, row.Hosts, row.Descriptions, row.Mappings }.Select(BaglantiCsv.Q))).Append(RalvaroRt.D("WQ"));
                File.WriteAllText(summaryCsv, csv.ToString(), new UTF8Encoding(true));
                ctx.Info(97, RalvaroRt.D("") + summaryCsv);
            }
            catch (Exception ex) { ctx.Warn(97, RalvaroRt.D("") + ex.Message); }
        }

        /// <summary>
        /// Maps a result state to display text. Null, or any state not matched by the three
        /// comparisons, gets the fallback text.
        /// </summary>
        private static string StateText(string s)
        {
            if (s != null)
            {
                if (s == RalvaroRt.D("\u0015\u0010")) return RalvaroRt.D("");
                if (s == RalvaroRt.D("")) return RalvaroRt.D("");
                if (s == RalvaroRt.D("")) return RalvaroRt.D("");
            }
            return RalvaroRt.D("");
        }

        /// <summary>
        /// First, each fixed-mode host is looked up with a fixed 3000 ms wait, independent of
        /// dnsMs, and a warning is logged if DNS returns none of its configured addresses. Lookups
        /// that time out are skipped silently. Then the entries on open sockets are checked in
        /// parallel, and the results are returned sorted by state rank and host.
        /// </summary>
        private List<SvcRow> RunServiceChecks(ToolContext ctx, List<Entry> entries, Dictionary<string, Probe> probes, List<Rec> records)
        {
            ctx.Info(70, RalvaroRt.D(""));
            foreach (var group in records.Where(r => r.Mode == RalvaroRt.D("\u001C2 <:")).GroupBy(r => r.Host, Ci))
            {
                List<string> want = group.Select(r => r.FixedIP).Distinct().ToList();
                try
                {
                    IAsyncResult look = Dns.BeginGetHostAddresses(group.Key, null, null);
                    if (!look.AsyncWaitHandle.WaitOne(3000)) continue;
                    List<string> got = Dns.EndGetHostAddresses(look).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
                    // A fixed host is flagged only when none of its configured addresses appears
                    // in the DNS answer; a partial overlap passes.
                    if (got.Count == 0) ctx.Error(71, RalvaroRt.D("") + group.Key + RalvaroRt.D("zs1**:1>;?5#v5!u+/:,=*l8.\"ğ +&>l"));
                    else if (!want.Any(e => got.Contains(e))) ctx.Warn(71, string.Format(RalvaroRt.D("º̬z uzûz{z #xîzxƺ{z{u%j8²ų*i§1l1l"), group.Key, string.Join(RalvaroRt.D("v{"), got), string.Join(RalvaroRt.D("v{"), want)));
                }
                catch (Exception ex) { ctx.Error(71, RalvaroRt.D("") + group.Key + RalvaroRt.D("zs") + ex.GetBaseException().Message + RalvaroRt.D("s")); }
            }

            // Duplicates are removed by host plus address and port. One host listed twice on the
            // same socket is checked once, while different hosts sharing that socket are each
            // checked.
            List<Entry> targets = entries.Where(e => probes.ContainsKey(e.Key) && probes[e.Key].State == RalvaroRt.D("\u0015\u0010")).GroupBy(e => e.Host + RalvaroRt.D("&") + e.Key, Ci).Select(g => g.First()).ToList();
            ctx.Info(75, RalvaroRt.D("\t>*/7,|97=5%?:=u(*ė%ſ6#?xc") + targets.Count + RalvaroRt.D(""));
            List<SvcRow> result = new List<SvcRow>();
            object gate = new object();
            int done = 0;
            // At most 12 checks run at once. Cancelling ctx.Cancel makes Parallel.ForEach throw
            // out of Run.
            Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 12, CancellationToken = ctx.Cancel }, e =>
            {
                ServiceResult r = BaglantiServis.Check(e.Host, e.IP, e.Port, e.Protocol, e.CheckPath);
                // The lock serializes updates to result and done as well as the progress logging,
                // because List and the counter are shared across workers.
                lock (gate)
                {
                    done++;
                    result.Add(new SvcRow { Host = e.Host, IP = e.IP, Port = e.Port, Description = e.Description, Result = r });
                    // Maps check progress onto 75 to 90 with truncation. For example, check 6 of
                    // 12 gives 75 + (int)7.5 = 82.
                    int pct = 75 + (int)(15.0 * done / Math.Max(1, targets.Count));
                    string line = string.Format(RalvaroRt.D("z-sƶx gu1i{ô1jv{%?ġ"), StateText(r.State), e.Host, e.IP, e.Port, r.Protocol, r.Detail);
                    if (r.State == RalvaroRt.D("\u0015\u0010")) ctx.Ok(pct, line);
                    else if (r.State == RalvaroRt.D("")) ctx.Warn(pct, line);
                    else ctx.Info(pct, line);
                }
            });
            // Results are ranked by state into four buckets, then sorted by host within each
            // bucket.
            return result.OrderBy(x => x.Result.State == RalvaroRt.D("") ? 0 : x.Result.State == RalvaroRt.D("") ? 1 : x.Result.State == RalvaroRt.D("") ? 2 : 3).ThenBy(x => x.Host, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Can be called any number of times. It stops the clock and stores the elapsed time, so a
        /// timed-out probe's Ms is the time until it was closed. Close exceptions are ignored, and
        /// nulling Client prevents a second close.
        /// </summary>
        private static void CloseProbe(Probe probe)
        {
            if (probe.Clock != null) { probe.Clock.Stop(); probe.Ms = probe.Clock.ElapsedMilliseconds; }
            probe.Async = null;
            if (probe.Client != null) { try { probe.Client.Close(); } catch { } probe.Client = null; }
        }

        /// <summary>
        /// Sorts by host and then description, ignoring case, and keeps the first entry for each
        /// pair. For example, the entries (a, web), (A, WEB) and (a, db) reduce to (a, db) and (a,
        /// web).
        /// </summary>
        private static List<Entry> UniqueByHostDesc(IEnumerable<Entry> src)
        {
            StringComparer cmp = StringComparer.CurrentCultureIgnoreCase;
            List<Entry> list = new List<Entry>();
            foreach (Entry e in src.OrderBy(x => x.Host, cmp).ThenBy(x => x.Description, cmp))
                if (!list.Any(x => cmp.Equals(x.Host, e.Host) && cmp.Equals(x.Description, e.Description))) list.Add(e);
            return list;
        }

        /// <summary>
        /// Rebuilds the address from its dot-separated parts, re-formatting each numeric part with
        /// a fixed format string and leaving non-numeric parts unchanged. The result is used only
        /// as an ordinal sort key.
        /// </summary>
        private static string IpKey(string ip)
        {
            return string.Join(RalvaroRt.D("t"), ip.Split('.').Select(o => { int v; return int.TryParse(o, out v) ? v.ToString(RalvaroRt.D("\u001Eh")) : o; }));
        }
    }
}
