using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Ralvaro {
  public static class Paths {
    public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    public static string LogDir { get { return Path.Combine(AppDir, "Raporlar"); } }

    /// <summary>The text of a data file shipped inside the program as an embedded resource.</summary>
    public static string ReadDataFile(string name) {
      using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
      using (var reader = new StreamReader(s, Encoding.UTF8))
        return reader.ReadToEnd();
    }
  }
}
