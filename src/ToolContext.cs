using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ralvaro {
  /// <summary>What one run of a tool reads (args, folders, cancel) and writes (log, sections, code).</summary>
  public sealed class ToolContext {
    private readonly object gate = new object();
    private readonly Dictionary<string, string> args;
    public readonly Tool Tool;
    public readonly List<LogLine> Lines = new List<LogLine>();
    public readonly List<KeyValuePair<string, string>> Sections = new List<KeyValuePair<string, string>>();
    public readonly List<string> TabTitles = new List<string>();
    public readonly DateTime Started = DateTime.Now;
    public readonly string Stamp;
    public string LogDir = Paths.LogDir;
    public string AppDir = Paths.AppDir;
    public string ReportPath;
    public CancellationToken Cancel = CancellationToken.None;
    public int Code { get; private set; }
    public event Action<LogLine> LineAdded;

    public ToolContext(Tool tool, Dictionary<string, string> args) {
      Tool = tool;
      this.args = args ?? new Dictionary<string, string>();
      Stamp = Started.ToString("yyyyMMdd_HHmmss_fff");
    }

    public string Param(string name, string def) {
      string v;
      return args.TryGetValue(name, out v) ? v : def;
    }

    public void Info(int percent, string message) { Add(percent, Level.Info, message); }
    public void Ok(int percent, string message) { Add(percent, Level.Ok, message); }
    public void Warn(int percent, string message) { Add(percent, Level.Warn, message); }
    public void Error(int percent, string message) { Add(percent, Level.Error, message); }

    private void Add(int percent, Level level, string message) {
      var line = new LogLine { Time = DateTime.Now, Percent = percent, Level = level, Message = message };
      lock (gate) {
        Lines.Add(line);
        if (level == Level.Error) Code = 1;
        else if (level == Level.Warn && Code == 0) Code = 2;
      }
      var handler = LineAdded;
      if (handler != null) handler(line);
    }

    public void AddSection(string title, string html) { Sections.Add(new KeyValuePair<string, string>(title, html)); }
    public void AddTabSection(string title, string html) { AddSection(title, html); TabTitles.Add(title); }

    public string NewDownloadDir(string name) {
      string dir = Path.Combine(Path.GetTempPath(), "Ralvaro", name + "_" + Stamp);
      Directory.CreateDirectory(dir);
      return dir;
    }
  }
}
