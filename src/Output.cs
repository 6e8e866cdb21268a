/*
 * Turns scored pairs of files, each with its matched spans, into console output: tab-separated
 * scores, a JSON array of similarities, or a JSON object that also embeds each referenced file as
 * Base64. Match start and end indexes are looked up in an offsets array before they are written.
 * The generic output method sorts pairs by descending score and hands them, with unzipped data
 * values, to a curried format function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

using FSharp.Data;
using FSharp.Data.Runtime;

using Argu;

public static class Output
{
    /// <summary>
    /// Each match becomes a record of its id and the offsets at its start and end indexes; the end
    /// index is clamped to the last offset, so with five offsets an end index of 7 reads
    /// offsets[4].
    /// </summary>
    public static FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonMatches(int[] offsets, Process.Match[] matches) {
      return 
        (
          from m in matches
          select 
            JsonRuntime.CreateRecord(
              new System.Tuple<string, Object>[] {
                new System.Tuple<string, Object>("id", m.mID),
                new System.Tuple<string, Object>("start", offsets[m.start]),
                new System.Tuple<string, Object>("end", offsets[Math.Min(offsets.Length - 1, m.endi)])
              },
              ""
            )
        ).ToArray()
      ;
    }


    /// <summary>
    /// Item1 holds two indexes into names and Item2 the score, written as a decimal; Item3 and
    /// Item4 are the first and second file's matches, kept in that order.
    /// </summary>
    public static JsonValue jsonSimilarities(string[] names, IEnumerable<System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>> result, int[] offsets) {
        return 
          JsonValue.NewArray(
            (
                from clone in result
                let b = clone.Item1.Item2
                let a = clone.Item1.Item1
                let s = clone.Item2
                let mb = clone.Item4
                let ma = clone.Item3
                select JsonRuntime.CreateRecord(
                  new System.Tuple<string, Object>[] {
                    new System.Tuple<string, Object>("similarity", System.Convert.ToDecimal(s)),
                    new System.Tuple<string, Object>("files", new string[] { names[a], names[b] }),
                    new System.Tuple<string, Object>("matches", new FSharp.Data.Runtime.BaseTypes.IJsonDocument[][] 
                    { 
                      jsonMatches(offsets, ma),
                      jsonMatches(offsets, mb)
                    })
                  },
                  ""
                ).JsonValue
            ).ToArray()
          )
        ;
    }
    

    public static void similarities(string[] names, IEnumerable<System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>> result, int[] offsets) {
      Console.WriteLine(jsonSimilarities(names, result, offsets).ToString());
    }

    /// <summary>
    /// One line a pair, in the order given: the similarity and the two file names, tab-separated.
    /// </summary>
    public static void scores<TLeft, TRight, TOffsets>(string[] names, IEnumerable<System.Tuple<System.Tuple<int, int>, double, TLeft, TRight>> result, TOffsets offsets) {
      foreach (var clone in result) {
        Console.WriteLine("{0}\t{1}\t{2}", clone.Item2, names[clone.Item1.Item1], names[clone.Item1.Item2]);
      }
    }

    public static void full(string[] names, System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>[] result, int[] offsets) {
      Func<string, string> encodedText = (path) => System.Convert.ToBase64String(
        System.IO.File.ReadAllBytes(path)
      );
      // Names from both sides of every pair are kept once each, in order of first appearance, and
      // serve as both the path read and the record key.
      var files = 
        JsonValue.NewRecord(
          (from name in result.SelectMany((clone) => new int[] { clone.Item1.Item1, clone.Item1.Item2 }).Select((index) => names[index]).Distinct() select new System.Tuple<string, JsonValue>(name, JsonValue.NewString(encodedText(name)))).ToArray()  
        )
      ;
      var similarities = jsonSimilarities(names, result, offsets);
      // Doubled braces print literal braces, giving one object with files and similarities.
      Console.WriteLine("{{ \"files\": {0}, \"similarities\": {1} }}", files.ToString(), similarities.ToString());
    }

    public static void output<TKey, TScore, TLeft, TRight, TValue, TLabel>(
        FSharpFunc<System.Tuple<TKey, TScore, TLeft, TRight>[], FSharpFunc<TValue[], Unit>> format,
        FSharpResult<System.Tuple<TKey, TScore, TLeft, TRight>[], string> result,
        FSharpResult<System.Tuple<TLabel, TValue>[], string> data) {
      // A result error is reported first; a data error is reported only if result succeeded, and
      // format is not called in either case.
      if (result.IsError) {
        Console.Error.WriteLine("Error! {0}", result.ErrorValue);
        return;
      }
      if (data.IsError) {
        Console.Error.WriteLine("Error! {0}", data.ErrorValue);
        return;
      }
      // Comparing y to x sorts descending, so scores 0.2 and 0.9 come out as 0.9, then 0.2.
      var matches = ArrayModule.SortWith(
        FuncConvert.FromFunc<System.Tuple<TKey, TScore, TLeft, TRight>, System.Tuple<TKey, TScore, TLeft, TRight>, int>(
          (x, y) => LanguagePrimitives.GenericComparison(y.Item2, x.Item2)
        ),
        result.ResultValue
      );
      // Labels are dropped and values keep the data's order.
      var values = ArrayModule.Unzip(data.ResultValue).Item2;
      // InvokeFast applies the curried format to both arguments in one call.
      FSharpFunc<System.Tuple<TKey, TScore, TLeft, TRight>[], TValue[]>.InvokeFast(format, matches, values);
    }
}
