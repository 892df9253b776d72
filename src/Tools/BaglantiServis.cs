using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Ralvaro.Tools
{
    // Checks the service behind a socket the connection test found open: HTTP(S) where the row or the port says so, else TCP.
    public static class BaglantiServis
    {
        private const int TimeoutMs = 10000;
        private static readonly int[] HttpPorts = { 80, 8080 };
        private static readonly int[] HttpsPorts = { 443, 8443 };

        public static ServiceResult Check(string host, string ip, int port, string protocol, string checkPath)
        {
            string proto = (protocol ?? string.Empty).Trim().ToLowerInvariant();
            if (proto.Length == 0) proto = HttpsPorts.Contains(port) ? "https" : HttpPorts.Contains(port) ? "http" : "tcp";
            if (proto != "http" && proto != "https") proto = "tcp";
            var r = new ServiceResult { Protocol = proto.ToUpperInvariant() };
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                if (proto == "tcp") CheckTcp(r, ip, port);
                else CheckHttp(r, proto, host, ip, port, checkPath);
            }
            catch (Exception ex)
            {
                r.State = RalvaroRt.D("");
                r.Detail = ex.GetBaseException().Message;
            }
            r.Ms = clock.ElapsedMilliseconds;
            return r;
        }

        private static void CheckTcp(ServiceResult r, string ip, int port)
        {
            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                if (!client.ConnectAsync(IPAddress.Parse(ip), port).Wait(TimeoutMs)) throw new TimeoutException("Zaman aşımı");
                r.State = RalvaroRt.D("\u0015\u0010");
                r.Detail = "TCP bağlantısı kuruldu";
            }
        }

        private static void CheckHttp(ServiceResult r, string scheme, string host, string ip, int port, string checkPath)
        {
            var req = (HttpWebRequest)WebRequest.Create(scheme + "://" + ip + ":" + port + "/" + (checkPath ?? string.Empty).TrimStart('/'));
            req.Host = host;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.AllowAutoRedirect = false;
            // The request goes to the address, not the name, so the certificate's name cannot match it.
            req.ServerCertificateValidationCallback = delegate { return true; };
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }
            using (resp)
            {
                r.HttpStatus = (int)resp.StatusCode;
                r.Detail = "HTTP " + r.HttpStatus + " " + resp.StatusDescription;
                r.State = r.HttpStatus < 500 ? RalvaroRt.D("\u0015\u0010") : RalvaroRt.D("");
            }
        }
    }
}
