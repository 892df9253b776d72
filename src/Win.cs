using System;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Ralvaro {
  /// <summary>Windows facts the frame needs: rights, system caption, registry values, argument quoting.</summary>
  public static class Win {
    public static bool IsAdmin() {
      try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
      catch { return false; }
    }

    public static string OsCaption() {
      try { foreach (var o in Wmi.Query("SELECT Caption FROM Win32_OperatingSystem")) return Wmi.S(o, "Caption"); }
      catch { }
      return Environment.OSVersion.VersionString;
    }

    public static string RegString(RegistryHive hive, string path, string name, RegistryView view) {
      try {
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
        using (RegistryKey key = baseKey.OpenSubKey(path)) {
          object v = key == null ? null : key.GetValue(name);
          return v == null ? null : Convert.ToString(v);
        }
      } catch { return null; }
    }

    /// <summary>One command-line argument, quoted the way Windows programs split their command line.</summary>
    public static string Quote(string arg) {
      if (arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')) return arg;
      var sb = new StringBuilder("\"");
      int slashes = 0;
      foreach (char c in arg) {
        if (c == '\\') { slashes++; continue; }
        sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
        slashes = 0;
      }
      return sb.Append('\\', slashes * 2).Append('"').ToString();
    }
  }
}
