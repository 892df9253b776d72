using System.Collections.Generic;
using System.Linq;

namespace Ralvaro {
  /// <summary>Every tool of the program, created once, in group then order.</summary>
  public static class ToolRegistry {
    public static readonly List<Tool> All = typeof(Tool).Assembly.GetTypes()
      .Where(t => t.IsSubclassOf(typeof(Tool)) && !t.IsAbstract && t.IsDefined(typeof(ToolInfoAttribute), false))
      .Select(t => (Tool)System.Activator.CreateInstance(t))
      .OrderBy(t => t.Info.Group).ThenBy(t => t.Info.Order).ToList();

    public static Tool Find(string key) {
      return All.FirstOrDefault(t => t.Id == key) ?? All.FirstOrDefault(t => t.GetType().Name == key);
    }
  }
}
