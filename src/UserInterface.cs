/*
 * Declares the command-line options as union types that FSharp.Core reflection and Argu can read.
 * DataType and UsageMode are cases without fields, each held as one shared instance, and each
 * LsArguments case is a nested subclass that carries its value in Item. Argu finds the cases
 * through the UnionCase indexes and the fields through the Field attributes, and it takes each
 * option's help line from Usage. parse builds the parser with a ProcessExiter and returns
 * ParseResults, which callers query by case.
 */
using Argu;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;

/// <summary>
/// The command line. The unions are laid out as F# compiles them, so that FSharp.Core reflection
/// and Argu read their cases.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class UserInterface
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class DataType
    {
        /// <summary>
        /// Keep each Tags value equal to the UnionCase index on the case of the same name, because
        /// Tag is the only thing that tells the cases apart and IsSource compares against it.
        /// </summary>
        public static class Tags
        {
            public const int Source = 0;
            public const int Text = 1;
        }

        /// <summary>
        /// The constructor is private, so the two static instances are the only values and
        /// reference equality agrees with Tag.
        /// </summary>
        DataType(int tag)
        {
            this.Tag = tag;
        }

        public int Tag { get; }

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static DataType Source { get; } = new DataType(Tags.Source);

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static DataType Text { get; } = new DataType(Tags.Text);

        /// <summary>
        /// Only Source gives true; Usage says the source setting keeps the sequences that more than
        /// half of the files share.
        /// </summary>
        public bool IsSource => this.Tag == Tags.Source;
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class UsageMode
    {
        public static class Tags
        {
            public const int Full = 0;
            public const int Similarities = 1;
            public const int Scores = 2;
        }

        /// <summary>
        /// The constructor is private, so Full, Similarities and Scores are the only three values.
        /// </summary>
        UsageMode(int tag)
        {
            this.Tag = tag;
        }

        public int Tag { get; }

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static UsageMode Full { get; } = new UsageMode(Tags.Full);

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static UsageMode Similarities { get; } = new UsageMode(Tags.Similarities);

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static UsageMode Scores { get; } = new UsageMode(Tags.Scores);
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class LsArguments : IArgParserTemplate
    {
        /// <summary>
        /// These tags follow the UnionCase indexes of the factory methods below; Usage switches on
        /// them.
        /// </summary>
        public static class Tags
        {
            public const int Files = 0;
            public const int Group = 1;
            public const int Data = 2;
            public const int Frequency = 3;
            public const int Threshold = 4;
            public const int Mode = 5;
        }

        /// <summary>
        /// The constructor is internal, so only the nested case classes, reached through the New
        /// factories, create arguments.
        /// </summary>
        internal LsArguments(int tag)
        {
            this.Tag = tag;
        }

        public int Tag { get; }

        /// <summary>
        /// With MainCommand, Argu takes the bare arguments after the options as this list, which is
        /// how the file paths arrive.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        [ArguAttributes.MainCommand]
        public static LsArguments NewFiles(FSharpList<string> item) => new Files(item);

        /// <summary>
        /// Group is a uint, so a value that is not a whole number fails parsing and goes to the
        /// exiter.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static LsArguments NewGroup(uint item) => new Group(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static LsArguments NewData(DataType item) => new Data(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static LsArguments NewFrequency(bool item) => new Frequency(item);

        /// <summary>
        /// A value that is not an int, such as many, fails parsing, and the exiter prints the usage
        /// and exits non-zero.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        public static LsArguments NewThreshold(int item) => new Threshold(item);

        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        public static LsArguments NewMode(UsageMode item) => new Mode(item);

        /// <summary>
        /// IArgParserTemplate requires this property, and Argu reads it once for each case to build
        /// the help text.
        /// </summary>
        public string Usage
        {
            get
            {
                switch (this.Tag)
                {
                    case Tags.Files: return "the files to compare.";
                    case Tags.Group: return "the most files a reported sequence may be shared by (default: ln of the file count, at least 2).";
                    case Tags.Data: return "source skips dropping the sequences that more than half of the files share (default: text).";
                    case Tags.Frequency: return "false scores a match by its length alone, not divided by its document frequency squared.";
                    case Tags.Threshold: return "the shared total a pair must exceed to be reported (default: 20).";
                    // The default branch serves Tags.Mode, the only tag left.
                    default: return "full prints the files and similarities as JSON, similarities the similarities alone, scores a line a pair.";
                }
            }
        }

        [Serializable]
        public sealed class Files : LsArguments
        {
            internal Files(FSharpList<string> item) : base(Tags.Files) { this.Item = item; }

            /// <summary>
            /// The Field attribute gives the case index and the field position (case 0, field 0),
            /// so reflection binds Item to Files.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public FSharpList<string> Item { get; }
        }

        [Serializable]
        public sealed class Group : LsArguments
        {
            internal Group(uint item) : base(Tags.Group) { this.Item = item; }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public uint Item { get; }
        }

        [Serializable]
        public sealed class Data : LsArguments
        {
            internal Data(DataType item) : base(Tags.Data) { this.Item = item; }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            public DataType Item { get; }
        }

        [Serializable]
        public sealed class Frequency : LsArguments
        {
            internal Frequency(bool item) : base(Tags.Frequency) { this.Item = item; }

            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            public bool Item { get; }
        }

        [Serializable]
        public sealed class Threshold : LsArguments
        {
            internal Threshold(int item) : base(Tags.Threshold) { this.Item = item; }

            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            public int Item { get; }
        }

        [Serializable]
        public sealed class Mode : LsArguments
        {
            internal Mode(UsageMode item) : base(Tags.Mode) { this.Item = item; }

            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            public UsageMode Item { get; }
        }
    }

    /// <summary>
    /// Parses the command line. Argu's ProcessExiter prints the usage and exits 0 on --help, and
    /// prints the error with the usage and exits non-zero on a bad argument.
    /// </summary>
    public static ParseResults<LsArguments> parse(string[] argv)
    {
        // The four nulls leave Argu's other optional settings at their defaults; only the exiter
        // is set.
        var parser = ArgumentParser.Create<LsArguments>(null, null, null, FSharpOption<IExiter>.Some(new ProcessExiter()), null);

        // On --help or a bad argument the exiter ends the process, so this returns only for a
        // valid command line.
        return parser.ParseCommandLine(argv, null, null, null);
    }
}
