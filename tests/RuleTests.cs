/*
 * Checks the F# modules one at a time (tokenizing, concatenating, suffix intervals, exclusion,
 * detection, collapsing, output and defaults) on inputs small enough to work out by hand. The
 * helpers turn C# values into the F# tuples, Result values and curried functions that those
 * modules take. Data tokenizes each string and concatenates the files, so tests see the raised
 * codes together with the separator codes 1 and 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

using Match = Process.Match;
using Clone = System.Tuple<System.Tuple<int, int>, double, Process.Match[], Process.Match[]>;

/// <summary>
/// The rules under the jobs, part by part, each on a small input worked out by hand.
/// </summary>
public class RuleTests
{
    static Tuple<int, int> T(int a, int b) => Tuple.Create(a, b);

    /// <summary>
    /// ResultValue throws if concatenate returned an error, as it does for an empty file list.
    /// </summary>
    static Tuple<int, int>[] Data(params string[] files) => SACA.concatenate(files.Select(Input.tokenize).ToArray()).ResultValue;

    /// <summary>
    /// Adds 2 because concatenate raises every code by 2 (5 becomes 7 in the next test), keeping 1
    /// and 0 free for the separators.
    /// </summary>
    static int Code(string word) => Input.tokenize(word)[0].Item1 + 2;

    /// <summary>
    /// A curried weight that ignores its first argument and returns the document frequency
    /// unchanged.
    /// </summary>
    static FSharpFunc<int, FSharpFunc<int, double>> ByDf => FSharpFunc<int, FSharpFunc<int, double>>.FromConverter(n => FSharpFunc<int, double>.FromConverter(df => df));

    [Fact]
    public void TokenizeGivesWordsAndMarksWithOffsetsAndOneCodeAWord()
    {
        var tokens = Input.tokenize("Copy,  copy\tpaste!");

        // The offsets are Copy at 0, the comma at 4, copy at 7, paste at 12 and ! at 17; the two
        // spaces and the tab make no token.
        Assert.Equal(new[] { 0, 4, 7, 12, 17 }, tokens.Select(t => t.Item2));
        Assert.Equal(tokens[0].Item1, tokens[2].Item1);
        // Copy and copy share a code, so the five tokens have four codes: copy, comma, paste and
        // !.
        Assert.Equal(4, tokens.Select(t => t.Item1).Distinct().Count());
        Assert.Equal(tokens[3].Item1, Input.tokenize("PASTE")[0].Item1);
    }

    [Fact]
    public void ConcatenateRaisesCodesAndEndsEachFileAndTheWhole()
    {
        var joined = SACA.concatenate(new[] { new[] { T(5, 0), T(6, 3) }, new Tuple<int, int>[0] });

        // Each file ends with code 1 at its last token's offset, or at 0 for an empty file, and
        // the whole array ends with code 0.
        Assert.Equal(new[] { T(7, 0), T(8, 3), T(1, 3), T(1, 0), T(0, 0) }, joined.ResultValue);
        Assert.Equal("No files", SACA.concatenate(new Tuple<int, int>[0][]).ErrorValue);
    }

    [Fact]
    public void SuffixesCountEachDocumentOnceAndReportOnlyLocalMaxima()
    {
        var arrays = SACA.suffixArrays(Data("e f g e", "f", "f g", "g e f").Select(t => t.Item1).ToArray());
        var (lcp, da) = (arrays.Item2, arrays.Item3);
        // 4 is the number of documents; da gives the document of each suffix.
        var intervals = Suffixes.suffixes(lcp, da, 4);

        Assert.NotEmpty(intervals);
        foreach (var (first, last, k, df) in intervals)
        {
            Assert.Equal(da[first..(last + 1)].Distinct().Count(), df);
            // k must point at an lcp value above both bounds of the interval, so only local maxima
            // are reported.
            Assert.True(lcp[k] > lcp[first] && lcp[k] > lcp[last + 1]);
        }
    }

    [Fact]
    public void ExcludeDropsWhatMoreThanHalfShareButKeepsSeparatorsAndLastTokens()
    {
        // x y z is shared by 2 of 3 files, which is more than half; a and b stay, and z survives
        // in the second file only as that file's last token.
        var kept = Process.exclude(3, Data("x y z a", "b x y z", "c d"));

        Assert.Equal(new[] { Code("a"), 1, Code("b"), Code("z"), 1, Code("c"), Code("d"), 1, 0 }, kept.Select(t => t.Item1));
    }

    [Fact]
    public void DetectAdmitsSequencesSharedByTwoUpToGroupFiles()
    {
        var data = Data("p q r s t", "p q r s t", "p q r s t", "m n o m n o");

        // With group 2, p q r s t is shared by 3 files, which is too many, and m n o repeats
        // within one file only, so nothing is found.
        Assert.Empty(Process.detect(2, 4, data).Keys);
        // With group 3 the sequence is admitted for each pair of the first three files, and the
        // keys put the higher file index first.
        Assert.Equal(new[] { T(1, 0), T(2, 0), T(2, 1) }, Process.detect(3, 4, data).Keys.OrderBy(k => k));
    }

    [Fact]
    public void CollapseDropsATotalAtTheThresholdAndMergesAndScoresOverlaps()
    {
        var matches = ListModule.OfArray(new[] { new Match(1, 2, 2, 8), new Match(2, 3, 5, 12), new Match(3, 2, 5, 10), new Match(4, 4, 9, 11) });
        var other = ListModule.OfArray(new[] { new Match(1, 2, 0, 6) });
        var pairs = new Dictionary<int, Process.Similarity> { [0] = new Process.Similarity(5, matches, other), [1] = new Process.Similarity(6, matches, other) };

        // Threshold 5 drops the total of exactly 5 and keeps 6, so only key 1 remains.
        var pair = Assert.Single(Process.collapse(5, ByDf, pairs));
        Assert.Equal(1, pair.Item1);
        Assert.Equal((2 + 3 + 4 + 2) / 2.0, pair.Item2);
        // Match 2 is cut to start at 8, where match 1 ends, and matches 3 and 4 fall inside 2 to
        // 12 and are gone.
        Assert.Equal(new[] { (1, 2, 8), (2, 8, 12) }, pair.Item3.Select(m => (m.mID, m.start, m.endi)));
    }

    [Fact]
    public void CombinationsPairEachItemWithTheLaterOnesAndTraverseKeepsTheLeftmostError()
    {
        var number = FSharpFunc<string, FSharpResult<int, string>>.FromConverter(s =>
            int.TryParse(s, out var n) ? FSharpResult<int, string>.NewOk(n) : FSharpResult<int, string>.NewError(s));

        Assert.Equal(new[] { T(1, 2), T(1, 3), T(2, 3) }, Functional.combinations(new[] { 1, 2, 3 }));
        Assert.Equal(new[] { 1, 2, 3 }, Functional.traverse(number, new[] { "1", "2", "3" }).ResultValue);
        // The error comes from x, the first failure, and y is never reported.
        Assert.Equal("x", Functional.traverse(number, new[] { "1", "x", "y" }).ErrorValue);
    }

    [Fact]
    public void OutputSortsHighestFirstAndTheResultErrorWins()
    {
        Clone[] seen = null;
        var format = FSharpFunc<Clone[], FSharpFunc<int[], Unit>>.FromConverter(r => FSharpFunc<int[], Unit>.FromConverter(o => { seen = r; return null; }));
        Clone pair(int a, double score) => Tuple.Create(T(a, 0), score, new Match[0], new Match[0]);

        Output.output(format, FSharpResult<Clone[], string>.NewOk(new[] { pair(1, 1), pair(2, 3), pair(3, 2) }), FSharpResult<Tuple<int, int>[], string>.NewOk(new[] { T(0, 0) }));
        // The scores 1, 3 and 2 come out sorted highest first as pairs 2, 3 and 1.
        Assert.Equal(new[] { 2, 3, 1 }, seen.Select(c => c.Item1.Item1));
        // When both inputs are errors, only the result's error is printed, on standard error.
        Assert.Equal(("", "Error! result\n"), JobTests.Capture(() => Output.output(format,
            FSharpResult<Clone[], string>.NewError("result"), FSharpResult<Tuple<int, int>[], string>.NewError("data"))));
    }

    [Fact]
    public void JsonMatchesClampAnEndPastTheLastOffset()
    {
        // Token 1 maps to offset 4, and end token 3 is past the last of the three offsets, so it
        // is clamped to 9.
        var json = Output.jsonMatches(new[] { 0, 4, 9 }, new[] { new Match(7, 2, 1, 3) })[0].JsonValue;

        Assert.Equal("{\"id\":7,\"start\":4,\"end\":9}", json.ToString(FSharp.Data.JsonSaveOptions.DisableFormatting, null));
    }

    [Fact]
    public void WithoutGroupTheGroupIsTheLogOfTheFileCountAndTheThresholdIs20()
    {
        string[] names(int count) => Enumerable.Range(0, count).Select(i => $"f{i}").ToArray();
        Tuple<int, int>[] threeShare(string[] files) => Data(files.Select((file, i) => i < 3 ? "s t u v" : file).ToArray());
        var totals = new Dictionary<int, Process.Similarity> { [0] = new Process.Similarity(20, FSharpList<Match>.Empty, FSharpList<Match>.Empty), [1] = new Process.Similarity(21, FSharpList<Match>.Empty, FSharpList<Match>.Empty) };

        // ln 21 ≈ 3.04 gives group 3, so the sequence shared by three files is admitted and yields
        // 3 pairs; ln 20 ≈ 3.00 falls below 3, and the same three-file sequence is then shared by
        // too many files.
        Assert.Equal(3, Detector.detect(UserInterface.parse(names(21))).Invoke(threeShare(names(21))).Count);
        Assert.Empty(Detector.detect(UserInterface.parse(names(20))).Invoke(threeShare(names(20))).Keys);
        // With no threshold given, the default of 20 drops the total of 20 and keeps 21.
        Assert.Equal(1, Assert.Single(Detector.collapse<int>(UserInterface.parse(new string[0])).Invoke(totals)).Item1);
    }
}
