/*
 * Builds one token stream from several files' (token, offset) pairs and runs the native GSACA-K
 * suffix array builder on it. concatenate adds 2 to each token, ends each file with a file
 * separator carrying that file's last offset, and ends the whole stream with the corpus separator.
 * suffixArrays takes a flat token array, derives the alphabet size, and returns the suffix, LCP
 * and document arrays.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;

public static partial class SACA {


    [System.Runtime.InteropServices.DllImport("GSACA/gsacak.so", EntryPoint = "gsacak_int")]
    public static extern int gsacak_int(int[] s, int[] SA, int[] LCP, int[] DA, int n, int k);

    // GSACA-K takes 0 as the end of the whole text and 1 as the end of each document; 2 stands in
    // for an empty file, so every token code is raised above these.
    public const int corpusSeparator = 0;
    public const int fileSeparator = 1;
    public const int dummyToken = 2;


    public static FSharpResult<Tuple<int, int>[], String> concatenate(Tuple<int, int>[][] collection)
    {

        FSharpFunc<Tuple<int, int>[], int> lastOffset = new LastOffset();
        FSharpFunc<Tuple<int, int>[], Tuple<int, int>[]> stuffEmpty = new StuffEmpty();

        // ToArray runs the lazy iterator here, before the count check, so an empty collection
        // still builds a one-element stream holding just the corpus separator, then returns Error.
        var concatenated = SeqModule.ToArray(GetConcatenated());

        if (ArrayModule.Length(collection) > 0)
            return FSharpResult<Tuple<int, int>[], String>.NewOk(concatenated);
        
        else
            return FSharpResult<Tuple<int, int>[], String>.NewError("No files");


        IEnumerable<Tuple<int, int>> GetConcatenated()
        {

            foreach (var f in collection)
            {
                var stuffed = stuffEmpty.Invoke(f);

                foreach (var tuple in f)
                {
                    int offset = tuple.Item2;
                    int hash = tuple.Item1;
                    yield return new Tuple<int, int>(hash + 2, offset);
                }
                // For an empty file, stuffed holds only the dummy pair, so the separator's offset
                // is 0.
                yield return new Tuple<int, int>(fileSeparator, lastOffset.Invoke(stuffed));

            }


            yield return new Tuple<int, int>(corpusSeparator, 0);

        }

    }


    internal class LastOffset : FSharpFunc<Tuple<int, int>[], int>
    {

        public override int Invoke(Tuple<int, int>[] xs)
        {
            // Throws on an empty array; concatenate only calls it on StuffEmpty output, which is
            // never empty.
            return xs[xs.Length - 1].Item2;
        }
        internal LastOffset()
        {
        }
    }

    internal class StuffEmpty : FSharpFunc<Tuple<int, int>[], Tuple<int, int>[]>
    {

        public override Tuple<int, int>[] Invoke(Tuple<int, int>[] f)
        {
            if (ArrayModule.Length(f) > 0)
                return f;
            else
                return new Tuple<int, int>[] { new Tuple<int, int>(dummyToken, 0) };
        }
        internal StuffEmpty()
        {
        }
    }



    public static Tuple<int[], int[], int[]> suffixArrays(int[] tokens)
    {
        if (tokens == null)
        {
            throw new ArgumentNullException("array");
        }

        if (tokens.Length == 0)
        {
            throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
        }

        int max = tokens[0];
        for (int i = 1; i < tokens.Length; ++i)
        {
            int next = tokens[i];
            if (next > max)
                max = next;
        }

        // k is the alphabet size: a largest token of 7 gives k = 8, covering codes 0 to 7.
        int k = max + 1;

        int n = tokens.Length;
        int[] SAr = new int[n];
        int[] DAr = new int[n];
        int[] LCPr = new int[n + 1];

        // The native call fills the three arrays in place; the tuple below orders them SA, LCP,
        // DA, unlike the call's argument order.
        gsacak_int(tokens, SAr, LCPr, DAr, n, k);


        return new Tuple<int[], int[], int[]>(SAr, LCPr, DAr);



    }




}
