using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Ralvaro {
  public static class Program {
    /// <summary>No arguments: the main window. Else: a tool by Id or class name, then key=value args.</summary>
    [STAThread]
    public static int Main(string[] argv) {
      if (argv.Length == 0) {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
        return 0;
      }
      Tool tool = ToolRegistry.Find(argv[0]);
      if (tool == null) {
        Console.WriteLine("Bilinmeyen araç: " + argv[0]);
        foreach (Tool t in ToolRegistry.All) Console.WriteLine("  " + t.GetType().Name + "  " + t.Id);
        return 1;
      }
      var args = new Dictionary<string, string>();
      for (int i = 1; i < argv.Length; i++) {
        string[] kv = argv[i].Split(new[] { '=' }, 2);
        args[kv[0]] = kv.Length > 1 ? kv[1] : string.Empty;
      }
      if (tool.NeedsAdmin && !Win.IsAdmin()) return ElevatedChild.RunAndWait(tool, args, null, null, false);
      var ctx = new ToolContext(tool, args);
      ctx.LineAdded += l => Console.WriteLine(l.Format());
      int code = ToolRunner.Execute(tool, ctx);
      Console.WriteLine(ctx.ReportPath);
      return code;
    }
  }
}
