using System;

namespace Ralvaro {
  /// <summary>One line of a run's log.</summary>
  public sealed class LogLine {
    private static readonly string[] Tags = { "BİLGİ", "TAMAM", "UYARI", "HATA" };
    public DateTime Time;
    public int Percent;
    public Level Level;
    public string Message;
    public string Format() { return string.Format("{0:HH:mm:ss} {1,3}% {2,-5} {3}", Time, Percent, Tags[(int)Level], Message); }
  }
}
