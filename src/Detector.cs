/*
 * Turns parsed command-line arguments into the stages of a clone-detection pipeline and runs them
 * from main. The contents of each listed file are read and tokenized, then joined by
 * SACA.concatenate into one token array. That array is optionally filtered, grouped into
 * similarities and collapsed into scored clone records. Each stage is an F# function chosen from
 * the Group, Data, Frequency, Threshold and Mode options, and every stage after reading goes
 * through ResultModule, so an error string skips the later work. The writer receives both the
 * clone results and the filtered tokens.
 */
using Argu;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Quotations;
using Microsoft.FSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using static UserInterface;

using Match = Process.Match;
using Similarity = Process.Similarity;
using Clone = System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>;
using Result = Microsoft.FSharp.Core.FSharpResult<System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>[], string>;

public static class Detector
{
    /// <summary>
    /// Builds the quotation arg0 =&gt; LsArguments.&lt;name&gt;(arg0), which Argu uses to pick out
    /// a union case; Single throws unless exactly one case has that name, so a misspelt name fails
    /// only at run time.
    /// </summary>
    static FSharpExpr<FSharpFunc<T, LsArguments>> argument<T>(string name)
    {
        var info = FSharpType.GetUnionCases(typeof(LsArguments), null).Single(c => c.Name == name);
        var arg = new FSharpVar("arg0", typeof(T), null);

        return FSharpExpr.Cast<FSharpFunc<T, LsArguments>>(
            FSharpExpr.Lambda(arg, FSharpExpr.NewUnionCase(info, ListModule.OfArray(new[] { FSharpExpr.Var(arg) }))));
    }

    static FSharpFunc<T, U> function<T, U>(Converter<T, U> body)
    {
        return FSharpFunc<T, U>.FromConverter(body);
    }

    static FSharpFunc<int, FSharpFunc<int, double>> curried(Func<int, int, double> body)
    {
        return FSharpFunc<int, FSharpFunc<int, double>>.FromConverter(n => FSharpFunc<int, double>.FromConverter(df => body(n, df)));
    }

    /// <summary>
    /// Adapts a two-argument action into a curried F# function returning unit; the null return
    /// stands for F#'s unit value.
    /// </summary>
    static FSharpFunc<Clone[], FSharpFunc<int[], Unit>> formatter(Action<Clone[], int[]> body)
    {
        return FSharpFunc<Clone[], FSharpFunc<int[], Unit>>.FromConverter(results => FSharpFunc<int[], Unit>.FromConverter(offsets =>
        {
            body(results, offsets);
            return null;
        }));
    }

    /// <summary>
    /// Curries the clone result and the token data into a single call to Output.output with the
    /// chosen format.
    /// </summary>
    static FSharpFunc<Result, FSharpFunc<FSharpResult<Tuple<T, int>[], string>, Unit>> writer<T>(FSharpFunc<Clone[], FSharpFunc<int[], Unit>> format)
    {
        return FSharpFunc<Result, FSharpFunc<FSharpResult<Tuple<T, int>[], string>, Unit>>.FromConverter(result =>
            FSharpFunc<FSharpResult<Tuple<T, int>[], string>, Unit>.FromConverter(data =>
            {
                Output.output<Tuple<int, int>, double, Match[], Match[], int, T>(format, result, data);
                return null;
            }));
    }

    public static string[] files(ParseResults<LsArguments> result)
    {
        // The default is an empty list, so a missing Files argument yields an empty array instead
        // of an error.
        return ListModule.ToArray(result.GetResult(argument<FSharpList<string>>("Files"), FSharpOption<FSharpList<string>>.Some(FSharpList<string>.Empty), null));
    }

    public static FSharpFunc<Tuple<int, int>[], Dictionary<Tuple<int, int>, Similarity>> detect(ParseResults<LsArguments> result)
    {
        string[] data = files(result);
        var option = result.TryGetResult(argument<uint>("Group"), null);

        if (option is FSharpOption<uint> group)
        {
            var value = group.Value;

            return function((Tuple<int, int>[] filteredData) => Process.detect(value, data.Length, filteredData));
        }

        // Without Group, the size is the natural log of the file count, truncated and then raised
        // to at least 2: 20 files give ln 20 ≈ 2.996, truncated to 2, while 100 files give about
        // 4.6, truncated to 4.
        var groupSize = Math.Max(2u, (uint)Math.Log(data.Length));

        return function((Tuple<int, int>[] filteredData) => Process.detect(groupSize, data.Length, filteredData));
    }

    public static FSharpFunc<Tuple<int, int>[], Tuple<int, int>[]> exclude(ParseResults<LsArguments> result)
    {
        string[] data = files(result);
        var option = result.TryGetResult(argument<DataType>("Data"), null);

        if (option is FSharpOption<DataType> type)
        {
            // Source data passes through unfiltered; any other data type, or a missing Data
            // option, goes to Process.exclude.
            if (type.Value.IsSource)
                return function((Tuple<int, int>[] x) => x);

            return function((Tuple<int, int>[] tokens) => Process.exclude(data.Length, tokens));
        }

        return function((Tuple<int, int>[] tokens) => Process.exclude(data.Length, tokens));
    }

    public static FSharpFunc<Dictionary<T, Similarity>, Tuple<T, double, Match[], Match[]>[]> collapse<T>(ParseResults<LsArguments> result)
    {
        var option = result.TryGetResult(argument<bool>("Frequency"), null);

        // The score is the raw count n only when Frequency is given as false; otherwise n is
        // divided by df squared, so n = 6 and df = 2 score 1.5.
        var scoring = option is FSharpOption<bool> value && !value.Value ? curried((n, df) => n) : curried((n, df) => n / Math.Pow(df, 2));
        var thresholdOption = result.TryGetResult(argument<int>("Threshold"), null);

        if (thresholdOption is FSharpOption<int> given)
        {
            var threshold = given.Value;

            return function((Dictionary<T, Similarity> similarities) => Process.collapse<T>(threshold, scoring, similarities));
        }

        // Without Threshold, collapsing uses 20.
        return function((Dictionary<T, Similarity> similarities) => Process.collapse<T>(20, scoring, similarities));
    }

    public static FSharpFunc<Result, FSharpFunc<FSharpResult<Tuple<T, int>[], string>, Unit>> output<T>(ParseResults<LsArguments> result)
    {
        var data = files(result);
        var option = result.TryGetResult(argument<UsageMode>("Mode"), null);

        // Similarities and Scores each pick their own format; any other mode, or no Mode option,
        // falls through to the full output.
        if (option is FSharpOption<UsageMode> mode)
        {
            switch (mode.Value.Tag)
            {
                case UsageMode.Tags.Similarities:
                    return writer<T>(formatter((results, offsets) => Output.similarities(data, results, offsets)));

                case UsageMode.Tags.Scores:
                    return writer<T>(formatter((results, offsets) => Output.scores<Match[], Match[], int[]>(data, results, offsets)));
            }
        }

        return writer<T>(formatter((results, offsets) => Output.full(data, results, offsets)));
    }

    public static FSharpResult<Tuple<int, int>[], string> preprocess(string[] data)
    {
        // Each file is tokenized separately, and the array keeps the same order as data.
        Tuple<int, int>[][] tokens = data.Select(content => Input.tokenize(content)).ToArray();

        return SACA.concatenate(tokens);
    }

    [EntryPoint]
    public static int main(string[] argv)
    {
        ParseResults<LsArguments> result = parse(argv);

        // preprocess runs only if reading the files gave Ok; Bind passes an error string through
        // unchanged.
        var read = ResultModule.Bind(function((string[] data) => preprocess(data)),
            Functional.traverse<string, string, string>(function((string file) => Input.tryRead(file)), files(result)));
        // exclude, and the detection and collapse below, apply only to an Ok value.
        var filtered = ResultModule.Map(exclude(result), read);

        var detected = ResultModule.Map(function((Tuple<int, int>[] data) =>
        {
            // detect and collapse rebuild their stages from the parsed arguments on every call.
            var similarities = detect(result).Invoke(data);

            return collapse<Tuple<int, int>>(result).Invoke(similarities);
        }), filtered);

        // The writer gets both the detection result and the filtered tokens, either of which may
        // hold an error.
        output<int>(result).Invoke(detected).Invoke(filtered);

        // The exit code is 0 even when a stage produced an error.
        return 0;
    }

    /// <summary>
    /// C# entry point that delegates to main.
    /// </summary>
    static int Main(string[] argv)
    {
        return main(argv);
    }
}
