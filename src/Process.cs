/*
 * Finds token sequences shared between documents, using suffix arrays from SACA and intervals from
 * Suffixes. exclude masks each sequence whose interval count df is more than half of docCount, and
 * returns the remaining (token, offset) pairs. detect builds the arrays again over such pairs; for
 * intervals with df from 2 up to group, it builds a Similarity for each pair of da values.
 * collapse then keeps the entries whose total passes a threshold and, on each side, merges
 * overlapping matches into an array and a score. Match and Similarity are immutable records with
 * structural equality, hashing and ordering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static class Process
{
	/// <summary>
	/// Splits the pairs into tokens and offsets and builds the suffix arrays once. It then marks
	/// every position covered by a frequent interval; the positions left unmarked are the ones
	/// kept.
	/// </summary>
	public static Tuple<int, int>[] exclude(int docCount, Tuple<int, int>[] data)
	{
		Tuple<int[], int[]> unzipped = ArrayModule.Unzip(data);
		int[] tokens = unzipped.Item1;
		int[] offsets = unzipped.Item2;
		Tuple<int[], int[], int[]> arrays = SACA.suffixArrays(tokens);
		int[] sa = arrays.Item1;
		int[] lcp = arrays.Item2;
		int[] da = arrays.Item3;
		// Holds one flag per token position, all false at the start. fillMask only ever sets
		// flags, so overlapping intervals just mark the same positions again.
		bool[] mask = ArrayModule.ZeroCreate<bool>(tokens.Length);
		// Each interval is read as (first, last, lcpIndex, df): a range of suffix-array rows, the
		// lcp slot that holds their common length, and the count compared against docCount.
		Tuple<int, int, int, int>[] intervals = Suffixes.suffixes<int>(lcp, da, docCount);
		for (int index = 0; index < intervals.Length; index++)
		{
			Tuple<int, int, int, int> interval = intervals[index];
			int lcpIndex = interval.Item3;
			int last = interval.Item2;
			int first = interval.Item1;
			int df = interval.Item4;
			// This is integer division, so docCount 5 gives 2 and df must be 3 or more; docCount 4
			// also gives 2.
			if (df > docCount / 2)
			{
				fillMask(sa, lcp, mask, first, last, lcpIndex);
			}
		}
		// keptTokens is lazy, so ToArray runs it here, after every mask flag has been set.
		return SeqModule.ToArray(keptTokens(tokens, offsets, mask));
	}

	/// <summary>
	/// For each suffix-array row from first to last, marks lcp[lcpIndex] positions, starting at
	/// that row's text position sa[i].
	/// </summary>
	private static void fillMask(int[] sa, int[] lcp, bool[] mask, int first, int last, int lcpIndex)
	{
		for (int i = first; i <= last; i++)
		{
			int start = sa[i];
			// Example: sa[i] 10 with lcp[lcpIndex] 3 gives end 12, so 10, 11 and 12 are marked. A
			// common length of 0 puts end below start, and nothing is marked.
			int end = start + lcp[lcpIndex] - 1;
			for (int p = start; p <= end; p++)
			{
				mask[p] = true;
			}
		}
	}

	/// <summary>
	/// Pairs tokens with offsets by position, so mask, tokens and offsets must share the indexing
	/// that exclude builds.
	/// </summary>
	private static IEnumerable<Tuple<int, int>> keptTokens(int[] tokens, int[] offsets, bool[] mask)
	{
		// The loop stops at Length - 2 because tokens[i + 1] is read, so the last pair is never
		// examined. A corpus separator at offset 0 is always appended, so empty input yields only
		// that pair.
		for (int i = 0; i <= offsets.Length - 2; i++)
		{
			// A token is yielded when it is not masked, or when it or its successor is below 3.
			if (!mask[i] || tokens[i] < 3 || tokens[i + 1] < 3)
			{
				yield return new Tuple<int, int>(tokens[i], offsets[i]);
			}
		}
		yield return new Tuple<int, int>(SACA.corpusSeparator, 0);
	}

	/// <summary>
	/// Builds the suffix arrays over the given pairs and returns a dictionary keyed by an ordered
	/// pair of da values. If no interval passes the df test, the dictionary is empty.
	/// </summary>
	public static Dictionary<Tuple<int, int>, Similarity> detect(uint group, int docCount, Tuple<int, int>[] filteredData)
	{
		Tuple<int[], int[]> unzipped = ArrayModule.Unzip(filteredData);
		int[] tokens = unzipped.Item1;
		int[] offsets = unzipped.Item2;
		Tuple<int[], int[], int[]> arrays = SACA.suffixArrays(tokens);
		int[] sa = arrays.Item1;
		int[] lcp = arrays.Item2;
		int[] da = arrays.Item3;
		Dictionary<Tuple<int, int>, Similarity> similarities = new Dictionary<Tuple<int, int>, Similarity>();
		Tuple<int, int, int, int>[] intervals = Suffixes.suffixes<int>(lcp, da, docCount);
		for (int index = 0; index < intervals.Length; index++)
		{
			Tuple<int, int, int, int> interval = intervals[index];
			int df = interval.Item4;
			// df > 1 keeps only sequences found in two or more documents and keeps the uint cast
			// non-negative. Group is the most documents a sequence may be shared by.
			if (df > 1 && (uint)df <= group)
			{
				handleLargeSets(sa, lcp, da, similarities, interval);
			}
		}
		return similarities;
	}

	/// <summary>
	/// Orders two suffix-array rows so that the one with the larger da value comes first; on equal
	/// da values it returns (y, x). Example: da[3] 7 and da[5] 2 give (3, 5) whichever order they
	/// are passed in.
	/// </summary>
	private static Tuple<int, int> transformIndex(int[] da, int x, int y)
	{
		if (da[x] > da[y])
		{
			return new Tuple<int, int>(x, y);
		}
		return new Tuple<int, int>(y, x);
	}

	/// <summary>
	/// For every pair of distinct da values among the interval's rows, records one Match per side.
	/// It also adds the interval's length beyond its enclosing interval to that pair's total.
	/// </summary>
	private static void handleLargeSets(int[] sa, int[] lcp, int[] da, Dictionary<Tuple<int, int>, Similarity> similarities, Tuple<int, int, int, int> interval)
	{
		int lcpIndex = interval.Item3;
		int last = interval.Item2;
		int first = interval.Item1;
		int df = interval.Item4;
		int parentLeft = lcp[first];
		// Reads one slot past last, so last + 1 must be a valid lcp index.
		int parentRight = lcp[last + 1];
		// Takes the larger of the two bordering lcp values; commonLength minus this is the length
		// this interval adds over its enclosing one. Example: commonLength 8 with borders 5 and 3
		// adds 3.
		int maxCommonLength = parentLeft < parentRight ? parentRight : parentLeft;
		int commonLength = lcp[lcpIndex];
		// Keeps the first row for each da value among rows first..last, so no pair links a da
		// value to itself.
		int[] validIndexes = ArrayModule.DistinctBy(
			FSharpFunc<int, int>.FromConverter(index => da[index]),
			SeqModule.ToArray(Operators.OperatorIntrinsics.RangeInt32(first, 1, last)));
		Tuple<int, int>[] pairs = Functional.combinations<int>(validIndexes);
		for (int p = 0; p < pairs.Length; p++)
		{
			// The ordering makes the key (da[i], da[j]) the same whichever way the pair arrives,
			// so both orders add to one entry.
			Tuple<int, int> ordered = transformIndex(da, pairs[p].Item1, pairs[p].Item2);
			int j = ordered.Item2;
			int i = ordered.Item1;
			Tuple<int, int> key = new Tuple<int, int>(da[i], da[j]);
			// Both matches carry sa[i] as mID. Each spans from its own suffix position to that
			// position plus commonLength.
			Match m1 = new Match(sa[i], df, sa[i], sa[i] + commonLength);
			Match m2 = new Match(sa[i], df, sa[j], sa[j] + commonLength);
			// An existing entry gets the new length added to its total and each match prepended,
			// so the lists hold the newest match first.
			if (similarities.ContainsKey(key))
			{
				Similarity existing = similarities[key];
				similarities[key] = new Similarity(existing.total + commonLength - maxCommonLength, FSharpList<Match>.Cons(m1, existing.matches1), FSharpList<Match>.Cons(m2, existing.matches2));
				continue;
			}
			// The first time a pair is seen, its total starts at this interval's extra length and
			// each side's list starts with a single match.
			similarities[key] = new Similarity(commonLength - maxCommonLength, FSharpList<Match>.Cons(m1, FSharpList<Match>.Empty), FSharpList<Match>.Cons(m2, FSharpList<Match>.Empty));
		}
	}

	/// <summary>
	/// Walks the dictionary in its enumeration order, so the output follows that order. Each
	/// entry's score is the mean of its two sides' scores.
	/// </summary>
	public static Tuple<TKey, double, Match[], Match[]>[] collapse<TKey>(int threshold, FSharpFunc<int, FSharpFunc<int, double>> scoring, Dictionary<TKey, Similarity> similarities)
	{
		List<Tuple<TKey, double, Match[], Match[]>> collapsed = new List<Tuple<TKey, double, Match[], Match[]>>();
		foreach (KeyValuePair<TKey, Similarity> x in similarities)
		{
			// The test is strictly greater, so a total equal to threshold is dropped.
			if (x.Value.total > threshold)
			{
				Tuple<Match[], double> side1 = inner(scoring, x.Value.matches1);
				double sc1 = side1.Item2;
				Match[] cm1 = side1.Item1;
				Tuple<Match[], double> side2 = inner(scoring, x.Value.matches2);
				double sc2 = side2.Item2;
				Match[] cm2 = side2.Item1;
				collapsed.Add(new Tuple<TKey, double, Match[], Match[]>(x.Key, (sc1 + sc2) / 2.0, cm1, cm2));
			}
		}
		return collapsed.ToArray();
	}

	/// <summary>
	/// Sorts by start ascending and, on equal starts, by end descending, then sweeps once while
	/// keeping the last accepted start ls and end le. A match that starts after ls and ends after
	/// le is kept and scored. One that starts after ls but ends within le is only scored, and one
	/// that starts at or before ls is skipped.
	/// </summary>
	private static Tuple<Match[], double> inner(FSharpFunc<int, FSharpFunc<int, double>> scoring, FSharpList<Match> matched)
	{
		FSharpList<Match> sortedMatches = ListModule.SortBy(FSharpFunc<Match, Tuple<int, int>>.FromConverter(m => new Tuple<int, int>(m.start, -m.endi)), matched);
		// Starting at -1 means the first match is always accepted when its start and end are
		// non-negative.
		int ls = -1;
		int le = -1;
		double score = 0.0;
		List<Match> merged = new List<Match>();
		foreach (Match m in sortedMatches)
		{
			int s = m.start;
			int e = m.endi;
			int df = m.df;
			if (s > ls && e > le)
			{
				// Calls scoring with 1 and the match's df.
				score += FSharpFunc<int, int>.InvokeFast(scoring, 1, df);
				// When a match overlaps the last kept one, only the part from le to its end is
				// kept, and ls moves to le, so a later match must start after the old end.
				// Example: after (0,10), a match (4,12) is stored as (10,12) and ls becomes 10; a
				// following (6,8) is then skipped.
				if (s <= le)
				{
					merged.Add(new Match(m.mID, m.df, le, m.endi));
					ls = le;
					le = e;
				}
				else
				{
					merged.Add(m);
					ls = s;
					le = e;
				}
			}
			else if (s > ls && e <= le)
			{
				// A match inside the last kept span adds to the score but adds no match to the
				// output.
				score += FSharpFunc<int, int>.InvokeFast(scoring, 1, df);
			}
		}
		return new Tuple<Match[], double>(merged.ToArray(), score);
	}

	/// <summary>
	/// Immutable record of mID, df and a span from start to endi. Equality and hashing use all four
	/// fields, and ordering compares mID, then df, then start, then endi.
	/// </summary>
	[Serializable]
	public sealed class Match : IEquatable<Match>, IStructuralEquatable, IComparable<Match>, IComparable, IStructuralComparable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly int idField;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly int dfField;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly int startField;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly int endiField;

		public int mID
		{
			get
			{
				return this.idField;
			}
		}

		public int df
		{
			get
			{
				return this.dfField;
			}
		}

		public int start
		{
			get
			{
				return this.startField;
			}
		}

		public int endi
		{
			get
			{
				return this.endiField;
			}
		}

		public Match(int mID, int df, int start, int endi)
		{
			this.idField = mID;
			this.dfField = df;
			this.startField = start;
			this.endiField = endi;
		}

		public override string ToString()
		{
			return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<Match, string>, Unit, string, string, Match>("%+A")).Invoke(this);
		}

		private static int compareInts(int left, int right)
		{
			if (left < right)
			{
				return -1;
			}
			return left > right ? 1 : 0;
		}

		/// <summary>
		/// Compares the four fields in order, and the first unequal field decides the result.
		/// </summary>
		private int compareFields(Match other)
		{
			int order = compareInts(this.idField, other.idField);
			if (order != 0)
			{
				return order;
			}
			order = compareInts(this.dfField, other.dfField);
			if (order != 0)
			{
				return order;
			}
			order = compareInts(this.startField, other.startField);
			if (order != 0)
			{
				return order;
			}
			return compareInts(this.endiField, other.endiField);
		}

		/// <summary>
		/// Any Match sorts after null.
		/// </summary>
		public int CompareTo(Match obj)
		{
			if (obj != null)
			{
				return this.compareFields(obj);
			}
			return 1;
		}

		/// <summary>
		/// Casts the argument, so an object that is not a Match throws InvalidCastException, while
		/// null gives 1.
		/// </summary>
		public int CompareTo(object obj)
		{
			return this.CompareTo((Match)obj);
		}

		/// <summary>
		/// comp is not used, so the result is the same as CompareTo(Match).
		/// </summary>
		public int CompareTo(object obj, IComparer comp)
		{
			Match o = (Match)obj;
			if (o != null)
			{
				return this.compareFields(o);
			}
			return 1;
		}

		/// <summary>
		/// Folds the fields in the order endi, start, df, mID, shifting the running hash at each
		/// step; comp is not used.
		/// </summary>
		public int GetHashCode(IEqualityComparer comp)
		{
			int hash = 0;
			hash = -1640531527 + (this.endiField + ((hash << 6) + (hash >> 2)));
			hash = -1640531527 + (this.startField + ((hash << 6) + (hash >> 2)));
			hash = -1640531527 + (this.dfField + ((hash << 6) + (hash >> 2)));
			hash = -1640531527 + (this.idField + ((hash << 6) + (hash >> 2)));
			return hash;
		}

		public sealed override int GetHashCode()
		{
			return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
		}

		/// <summary>
		/// comp is ignored, and the call goes to Equals(Match).
		/// </summary>
		public bool Equals(object obj, IEqualityComparer comp)
		{
			Match that = obj as Match;
			if (that != null)
			{
				return this.Equals(that);
			}
			return false;
		}

		public bool Equals(Match obj)
		{
			if (obj != null)
			{
				return this.idField == obj.idField
					&& this.dfField == obj.dfField
					&& this.startField == obj.startField
					&& this.endiField == obj.endiField;
			}
			return false;
		}

		public sealed override bool Equals(object obj)
		{
			Match that = obj as Match;
			if (that != null)
			{
				return this.Equals(that);
			}
			return false;
		}
	}

	/// <summary>
	/// Holds a running total and two match lists, one for each side of a pair. Comparison orders by
	/// total, then by matches1, then by matches2.
	/// </summary>
	[Serializable]
	public sealed class Similarity : IEquatable<Similarity>, IStructuralEquatable, IComparable<Similarity>, IComparable, IStructuralComparable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly int totalField;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly FSharpList<Match> matches1Field;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal readonly FSharpList<Match> matches2Field;

		public int total
		{
			get
			{
				return this.totalField;
			}
		}

		public FSharpList<Match> matches1
		{
			get
			{
				return this.matches1Field;
			}
		}

		public FSharpList<Match> matches2
		{
			get
			{
				return this.matches2Field;
			}
		}

		public Similarity(int total, FSharpList<Match> matches1, FSharpList<Match> matches2)
		{
			this.totalField = total;
			this.matches1Field = matches1;
			this.matches2Field = matches2;
		}

		public override string ToString()
		{
			return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<Similarity, string>, Unit, string, string, Similarity>("%+A")).Invoke(this);
		}

		private int compareFields(Similarity other, IComparer comp)
		{
			int order;
			if (this.totalField < other.totalField)
			{
				order = -1;
			}
			else
			{
				order = this.totalField > other.totalField ? 1 : 0;
			}
			if (order != 0)
			{
				return order;
			}
			// The lists are compared structurally, with comp, element by element.
			order = ((IStructuralComparable)this.matches1Field).CompareTo(other.matches1Field, comp);
			if (order != 0)
			{
				return order;
			}
			return ((IStructuralComparable)this.matches2Field).CompareTo(other.matches2Field, comp);
		}

		public int CompareTo(Similarity obj)
		{
			if (obj != null)
			{
				return this.compareFields(obj, LanguagePrimitives.GenericComparer);
			}
			return 1;
		}

		public int CompareTo(object obj)
		{
			return this.CompareTo((Similarity)obj);
		}

		public int CompareTo(object obj, IComparer comp)
		{
			Similarity o = (Similarity)obj;
			if (o != null)
			{
				return this.compareFields(o, comp);
			}
			return 1;
		}

		public int GetHashCode(IEqualityComparer comp)
		{
			int hash = 0;
			hash = -1640531527 + (((IStructuralEquatable)this.matches2Field).GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
			hash = -1640531527 + (((IStructuralEquatable)this.matches1Field).GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
			hash = -1640531527 + (this.totalField + ((hash << 6) + (hash >> 2)));
			return hash;
		}

		public sealed override int GetHashCode()
		{
			return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
		}

		public bool Equals(object obj, IEqualityComparer comp)
		{
			Similarity that = obj as Similarity;
			if (that != null)
			{
				return this.totalField == that.totalField
					&& ((IStructuralEquatable)this.matches1Field).Equals(that.matches1Field, comp)
					&& ((IStructuralEquatable)this.matches2Field).Equals(that.matches2Field, comp);
			}
			return false;
		}

		public bool Equals(Similarity obj)
		{
			if (obj != null)
			{
				// Totals are checked first; the lists are then compared with F# generic equality,
				// element by element in order.
				return this.totalField == obj.totalField
					&& LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<Match>>(this.matches1Field, obj.matches1Field)
					&& LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<Match>>(this.matches2Field, obj.matches2Field);
			}
			return false;
		}

		public sealed override bool Equals(object obj)
		{
			Similarity that = obj as Similarity;
			if (that != null)
			{
				return this.Equals(that);
			}
			return false;
		}
	}
}
