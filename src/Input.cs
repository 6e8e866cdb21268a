using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Text.RegularExpressions;

static partial class Input {
  /// <summary>
  /// Each match is either a run of word characters or a single character that is neither word nor
  /// whitespace, so whitespace never yields a token.
  /// </summary>
  public static Regex pattern { get; } = Fns.regex(@"(\w+)|([^\w\s])");

  /// <summary>
  /// Codes of the tokens seen so far in this run, numbered from 1 in order of first appearance.
  /// </summary>
  static readonly Dictionary<string,int> codes = new Dictionary<string,int>();

  /// <summary>
  /// Folds case, so the same word in another case is the same token.
  /// </summary>
  public static string normalize(string token) {
    return token.ToLowerInvariant(); }

  /// <summary>
  /// The same token gets the same code in every file of the run.
  /// </summary>
  public static int vectorize(string token) {
    if(!codes.TryGetValue(token, out int code)) {
      code = codes.Count + 1;
      codes.Add(token, code); }
    return code; }

  /// <summary>
  /// Each pair holds the token's code and its character offset in content; empty content gives an
  /// empty array.
  /// </summary>
  public static Tuple<int,int>[] tokenize(string content) {
    return (from m in pattern.Matches(content).Cast<Match>()
            select Tuple.Create(vectorize(normalize(m.Value)), m.Index)).ToArray(); }

  /// <summary>
  /// Returns an error message instead of throwing when the file is absent.
  /// </summary>
  public static FSharpResult<string,string> tryRead(string file) {
    if(!File.Exists(file))
      return FSharpResult<string,string>.NewError($"File {file} does not exist");
    return FSharpResult<string,string>.NewOk(File.ReadAllText(file));
    }
}
