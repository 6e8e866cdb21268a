/*
 * Tests each output mode end to end by running Detector.main in this process on six temp essays
 * built once. Capture swaps the process-wide Console writers and all tests share the same temp
 * files, so the assembly turns off parallel tests. The help and bad-option cases start the built
 * Detector.dll as a child process, because the ProcessExiter ends whatever process it runs in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each job once, through Detector.main or the built program, on six essays that open with the
/// same header; essays 2 and 4 also share a paragraph.
/// </summary>
public class JobTests
{
    /// <summary>
    /// All six essays share the header, which is more than half of them, so with the default text
    /// data it is dropped and only the paragraph pair of essays 2 and 4 is left.
    /// </summary>
    const string Header = "Course 101 Essay Assignment: write five hundred words on the topic given in class, cite your sources, and submit before Friday.";
    const string Paragraph = "Industrial machines replaced manual labour across Europe, creating new cities and new social classes almost overnight.";
    /// <summary>
    /// The array is filled once when the class loads; each run overwrites essay0.txt to essay5.txt
    /// in the temp folder.
    /// </summary>
    static readonly string[] Essays = Enumerable.Range(0, 6).Select(Essay).ToArray();

    static string Essay(int i)
    {
        var path = Path.Combine(Path.GetTempPath(), $"essay{i}.txt");
        // Word w{i}x{j} belongs to essay i alone, so no filler word matches across essays; the
        // lengths run from 30 to 35 words.
        var words = Enumerable.Range(0, 30 + i).Select(j => $"w{i}x{j}").ToList();
        if (i == 2 || i == 4)
            words.Insert(10 + i, Paragraph);
        File.WriteAllText(path, Header + "\n" + string.Join(" ", words) + "\n");
        return path;
    }

    internal static (string, string) Capture(Action action)
    {
        // The old writers are restored in finally, so a throwing action does not leave later tests
        // writing into a dead StringWriter.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try { action(); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
        return (output.ToString(), error.ToString());
    }

    /// <summary>
    /// The options come before the essay paths, and the paths become the main-command file list.
    /// </summary>
    static string Run(params string[] options) => Capture(() => Detector.main(options.Concat(Essays).ToArray())).Item1;

    /// <summary>
    /// The two Prepend calls put the words in the order --mode scores, ahead of the options; each
    /// non-empty line is one pair.
    /// </summary>
    static string[] Scores(params string[] options) => Run(options.Prepend("scores").Prepend("--mode").ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    static JsonElement Similarity(JsonElement similarities) => Assert.Single(similarities.EnumerateArray().ToArray());

    static string[] Names(JsonElement pair) => pair.GetProperty("files").EnumerateArray().Select(f => f.GetString()).ToArray();

    [Fact]
    public void FullGivesTheFilesAndTheSharedPassageInEach()
    {
        var json = JsonDocument.Parse(Run()).RootElement;
        var files = json.GetProperty("files");
        var pair = Similarity(json.GetProperty("similarities"));

        // The files object lists only the files that are in a reported pair, in the order the
        // program reports them: 4, then 2.
        Assert.Equal(new[] { Essays[4], Essays[2] }, files.EnumerateObject().Select(f => f.Name));
        Assert.Equal(new[] { Essays[4], Essays[2] }, Names(pair));
        for (int side = 0; side < 2; side++)
        {
            // files maps each path to its contents in Base64, which decode back to the exact file
            // text.
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(files.GetProperty(Names(pair)[side]).GetString()));
            var match = Assert.Single(pair.GetProperty("matches")[side].EnumerateArray().ToArray());

            Assert.Equal(File.ReadAllText(Names(pair)[side]), text);
            // start and end are character offsets into the file; Trim lets the range take in
            // whitespace around the paragraph.
            Assert.Equal(Paragraph, text[match.GetProperty("start").GetInt32()..match.GetProperty("end").GetInt32()].Trim());
        }
    }

    [Fact]
    public void SimilaritiesGivesTheArrayAloneAndScoresALineAPair()
    {
        var pair = Similarity(JsonDocument.Parse(Run("--mode", "similarities")).RootElement);

        // A scores line is the similarity, a tab, the first file, a tab and the second file,
        // matching the single JSON pair.
        Assert.Equal($"{pair.GetProperty("similarity").GetDouble()}\t{Essays[4]}\t{Essays[2]}", Assert.Single(Scores()));
    }

    [Fact]
    public void SequencesSharedByMoreThanHalfAreDroppedUnlessTheDataIsSource()
    {
        Assert.Single(Scores("--group", "6", "--data", "text"));
        // With source data the header is kept, so every pair of the six files is reported: 6 × 5 /
        // 2 = 15.
        Assert.Equal(15, Scores("--group", "6", "--data", "source").Length);
    }

    [Fact]
    public void ThresholdAndFrequencyTuneTheScores()
    {
        var score = double.Parse(Assert.Single(Scores()).Split('\t')[0]);

        // The paragraph is shared by 2 files, so df² = 4, and scoring by length alone multiplies
        // the default score by 4.
        Assert.Equal(4 * score, double.Parse(Assert.Single(Scores("--frequency", "false")).Split('\t')[0]));
        Assert.Empty(Scores("--threshold", "1000"));
    }

    [Fact]
    public void AMissingFileOrNoFileIsAnErrorOnStandardError()
    {
        var missing = Path.Combine(Path.GetTempPath(), "no such essay.txt");

        // A missing file writes nothing to standard output and one error line to standard error.
        Assert.Equal(("", $"Error! File {missing} does not exist\n"), Capture(() => Detector.main(new[] { Essays[0], missing })));
        Assert.Equal(("", "Error! No files\n"), Capture(() => Detector.main(new string[0])));
    }

    [Theory]
    [InlineData(0, "--help")]
    [InlineData(2, "--threshold", "many")]
    public void HelpOrABadOptionPrintsTheUsageAndExits(int exitCode, params string[] args)
    {
        // A child process is needed because the exiter would end the test host itself.
        var info = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Detector.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);
        using var program = System.Diagnostics.Process.Start(info);
        var output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
        program.WaitForExit();

        // The test expects 0 for --help and 2 for a value that cannot be parsed.
        Assert.Equal(exitCode, program.ExitCode);
        Assert.Contains("USAGE: Detector", output);
        Assert.Contains("--threshold <int>", output);
    }
}
