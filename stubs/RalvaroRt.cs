// Stand-in for the program's string runtime: the real one is not part of this source. It decodes
// nothing; each hidden literal comes back as written, with every brace doubled so that literals used
// as format patterns (string.Format, AppendFormat) stay valid.
namespace Ralvaro {
  public static class RalvaroRt {
    public static string D(string s) { return s.Replace("{", "{{").Replace("}", "}}"); }
  }
}
