using System;

namespace Ralvaro {
  /// <summary>One tool of the toolkit; ToolRunner runs it inside the log/report frame.</summary>
  public abstract class Tool {
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string ReportPrefix { get; }
    public virtual string Short { get { return string.Empty; } }
    public virtual string Detail { get { return string.Empty; } }
    public virtual string RunLabel { get { return "Çalıştır"; } }
    public virtual bool NeedsAdmin { get { return false; } }
    public ToolInfoAttribute Info { get { return (ToolInfoAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ToolInfoAttribute)); } }
    public abstract void Run(ToolContext ctx);
  }
}
