using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;

namespace Ralvaro.Tools
{
    // Checks and repairs the Windows services that signing with a smart card needs.
    [ToolInfo(ToolGroup.Hidden, 96)]
    public sealed class ImzalayiciTool : Tool
    {
        private static readonly string[] Services = { "SCardSvr", "CertPropSvc" };

        public override string Id { get { return RalvaroRt.D("36\"82>%41:"); } }
        public override string Name { get { return "İmzalayıcı hizmetleri"; } }
        public override string ReportPrefix { get { return "Imzalayici"; } }
        public override bool NeedsAdmin { get { return true; } }

        public static List<string> QuickCheck(out bool needsAdmin)
        {
            needsAdmin = false;
            var bad = new List<string>();
            foreach (string name in Services)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        ServiceControllerStatus status = sc.Status;
                        if (status == ServiceControllerStatus.Running) continue;
                        bad.Add(name + ": " + status);
                        if (status == ServiceControllerStatus.Stopped) needsAdmin = true;
                    }
                }
                catch (Exception ex) { bad.Add(name + ": durumu okunamadı (" + ex.Message + ")"); }
            }
            return bad;
        }

        public static void StartQuiet(ToolContext ctx, int percent)
        {
            foreach (string name in Services)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped) continue;
                        if (Win.IsAdmin()) sc.Start();
                        else
                            using (Process p = Process.Start(new ProcessStartInfo("sc.exe", "start " + name) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }))
                                p.WaitForExit();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        ctx.Info(percent, name + " hizmeti başlatıldı.");
                    }
                }
                catch (Exception ex) { ctx.Warn(percent, name + " başlatılamadı: " + ex.Message); }
            }
        }

        public override void Run(ToolContext ctx)
        {
            bool auto = ctx.Param(RalvaroRt.D(";.,6\u0007:/"), null) == RalvaroRt.D("k");
            bool quiet = ctx.Param(RalvaroRt.D(")>+*7%"), null) == RalvaroRt.D("k");
            bool needsAdmin;
            List<string> bad = QuickCheck(out needsAdmin);
            if (bad.Count == 0)
            {
                ctx.Ok(100, "İmzalayıcı hizmetleri çalışıyor.");
                return;
            }
            foreach (string b in bad) ctx.Warn(10, b);
            if (!auto && !Ui.AskYesNo("İmzalayıcı hizmetleri başlatılsın mı?\n\n" + string.Join("\n", bad), Name))
            {
                ctx.Warn(100, "Onarım yapılmadı.");
                return;
            }
            StartQuiet(ctx, 50);
            bad = QuickCheck(out needsAdmin);
            if (bad.Count == 0) ctx.Ok(90, "İmzalayıcı hizmetleri çalışıyor.");
            foreach (string b in bad) ctx.Error(90, b);
            if (!quiet) Ui.Inform(bad.Count == 0 ? "İmzalayıcı hizmetleri onarıldı." : "Onarılamayan hizmetler:\n\n" + string.Join("\n", bad), Name);
        }
    }
}
