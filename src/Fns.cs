using System.Text.RegularExpressions;

static class Fns {
  /// <summary>
  /// The pattern compiled once, for the many matches of a run.
  /// </summary>
  public static Regex regex(string pattern) {
    return new Regex(pattern, RegexOptions.Compiled); }
}
