/*
 * Runs a tool inside a fixed frame: it logs the start, runs the tool and logs completion,
 * cancellation or an unexpected error, then always tries to write the report and returns ctx.Code.
 */
using System;

namespace Ralvaro {
  /// <summary>Runs a Tool inside the log/report/verdict frame.</summary>
  public static class ToolRunner {
    public static int Execute(Tool tool, ToolContext ctx) {
      try {
        ctx.Info(1, string.Format("{0} başlatıldı — {1} ({2}), {3}",
            tool.Name, Environment.MachineName, Environment.UserName,
            Win.IsAdmin() ? RalvaroRt.D("?-=-") : RalvaroRt.D("2:!Ũ,")));
        tool.Run(ctx);
        ctx.Info(100, "Tamamlandı.");
      } catch (OperationCanceledException) {
        ctx.Warn(100, "İşlem iptal edildi.");
      } catch (Exception ex) {
        ctx.Error(100, "Beklenmeyen hata: " + ex.Message + RalvaroRt.D("z\0") + ex.GetType().Name + RalvaroRt.D("\u0007"));
      }
      // A failed report write is only logged to the context, so Execute still returns normally.
      try { Report.Write(ctx); } catch (Exception e) { ctx.Error(100, "Rapor yazılamadı: " + e.Message); }
      return ctx.Code;
    }
  }
}
