using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Ralvaro {
  /// <summary>Runs a tool in a new, elevated process of this program and waits for its exit code.</summary>
  public static class ElevatedChild {
    public static int RunAndWait(Tool tool, Dictionary<string, string> args, string exePath, string workDir, bool visible) {
      string line = string.Join(" ", new[] { tool.GetType().Name }.Concat(args.Select(a => a.Key + "=" + a.Value)).Select(Win.Quote));
      var psi = new ProcessStartInfo(exePath ?? typeof(ElevatedChild).Assembly.Location, line) {
        Verb = "runas", UseShellExecute = true, WorkingDirectory = workDir ?? Paths.AppDir,
        WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
      };
      try {
        using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
      } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
        throw new OperationCanceledException("Yönetici izni verilmedi.", ex);
      }
    }
  }
}
