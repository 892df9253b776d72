using System;

namespace Ralvaro {
  /// <summary>Marks a Tool for the registry: its group in the main window and its place in it.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ToolInfoAttribute : Attribute {
    public readonly ToolGroup Group;
    public readonly int Order;
    public ToolInfoAttribute(ToolGroup group, int order) { Group = group; Order = order; }
  }
}
