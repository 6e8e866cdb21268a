/*
 * Walks an LCP array with a stack of open intervals and reports each interval as it closes. For
 * each one it gives the bounds and a df count. Each suffix adds one to df, and decDf takes one
 * back from the interval holding the previous suffix of the same document. suffixes builds the
 * shared stack, the per-document last-suffix array and closures over both. It then forces the lazy
 * generateSuffixes iterator with ToArray, so every mutation happens during that single
 * enumeration. Item is an ordered, hashable (i, k, df) record, and DuplicateSuffix lets decDf
 * binary-search the stack by start position.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Collections.Generic;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Suffixes {
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Item : IEquatable<Suffixes.Item>, System.Collections.IStructuralEquatable, System.IComparable<Suffixes.Item>, System.IComparable, System.Collections.IStructuralComparable {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _i;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _k;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _df;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public int i {
      get { return this._i; }
    }
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public int k {
      get { return this._k; }
    }
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public int df {
      get { return this._df; }
    }
    public Item(int i, int k, int df) {
      this._i = i;
      this._k = k;
      this._df = df;
    }

    public override string ToString() {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Item, string>>(
        new PrintfFormat<FSharpFunc<Item, string>, Unit, string, string, Suffixes.Item>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Orders by _i, then _k, then _df, returning the first nonzero field comparison; a null sorts
    /// before any instance and two nulls compare equal.
    /// </summary>
    public int CompareTo(Item obj) {
      if ((object) this != null) {
        if (obj != null) {
          int _out =
            Operators.Compare(this._i, obj._i);
          if (_out < 0) {
            return _out;
          }
          else if (_out > 0) {
            return _out;
          }
          else {
            _out =
              Operators.Compare(this._k, obj._k);
            if (_out < 0) {
              return _out;
            }
            else if (_out > 0) {
              return _out;
            }
            else {
              return (Operators.Compare(this._df, obj._df));
            }
          }
        }
        else {
          return 1;
        }
      }
      else {
        if (obj != null) {
          return -1;
        }
      }
      return 0;
    }
    public int CompareTo(object obj) {
      return this.CompareTo((Item) obj);
    }
    /// <summary>
    /// Uses the same ordering as CompareTo(Item); comp is not consulted, and an obj that is not an
    /// Item throws on the cast.
    /// </summary>
    public int CompareTo(object obj, System.Collections.IComparer comp) {
      Item _obj = (Item) obj;
      if ((object) this != null) {
        if (_obj != null) {
          int _out =
            Operators.Compare(this._i, _obj._i);
          if (_out < 0) {
            return _out;
          }
          else if (_out > 0) {
            return _out;
          }
          else {
            _out =
              Operators.Compare(this._k, _obj._k);
            if (_out < 0) {
              return _out;
            }
            else if (_out > 0) {
              return _out;
            }
            else {
              return (Operators.Compare(this._df, _obj._df));
            }
          }
        }
        else {
          return 1;
        }
      }
      else {
        if (_obj != null) {
          return -1;
        }
      }
      return 0;
    }
    public int GetHashCode(System.Collections.IEqualityComparer comp) {
      if ((object) this != null) {
        int _combinedHash =
          0;
        // Folds df, then k, then i into the running hash, each step adding the field to shifted
        // copies of the previous value; unchecked lets the sums wrap instead of throwing.
        _combinedHash = unchecked(-1640531527 + (this._df + ((_combinedHash << 6) + (_combinedHash >> 2))));
        _combinedHash = unchecked(-1640531527 + (this._k + ((_combinedHash << 6) + (_combinedHash >> 2))));
        _combinedHash = unchecked(-1640531527 + (this._i + ((_combinedHash << 6) + (_combinedHash >> 2))));
        return _combinedHash;
      }
      else {
        return 0;
      }
    }
    public sealed override int GetHashCode() {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }
    /// <summary>
    /// Compares all three fields; comp is unused, and an obj of another type gives false.
    /// </summary>
    public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
      if ((object) this != null) {
        Suffixes.Item _obj = obj as Suffixes.Item;
        if (_obj != null) {
          if (this._i == _obj._i) {
            if (this._k == _obj._k) {
              return (this._df == _obj._df);
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }
    public bool Equals(Suffixes.Item obj) {
      if ((object) this != null) {
        if (obj != null) {
          if (this._i == obj._i) {
            if (this._k == obj._k) {
              return (this._df == obj._df);
            }
            else {
              return false;
            }
          }
          else {
            return false;
          }
        }
        else {
          return false;
        }
      }
      else {
        return obj == null;
      }
    }
    public sealed override bool Equals(object obj) {
      Suffixes.Item _obj = obj as Suffixes.Item;
      if (_obj != null) {
        return this.Equals(_obj);
      }
      else {
        return false;
      }
    }
  }


  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public partial class DuplicateSuffix : IComparer<Item> {
    /// <summary>
    /// Start index of the previous suffix from the same document, fixed for the life of the
    /// comparer.
    /// </summary>
    internal int last;

    public DuplicateSuffix(int last) {
      this.last = last;
    }

    /// <summary>
    /// Compares a stack item's start with the document's previous suffix; the searched item is
    /// not used.
    /// </summary>
    public int Compare(Item x, Item y) {
      return Operators.Compare(x._i, this.last);
    }
  }



  public static Tuple<int, int, int, int>[] suffixes<a>(a[] lcp, int[] doc, int docCount) {
    var stack = new List<Item>();
    // Indexed by document id, so ids must lie in 0..docCount; -1 means no suffix of that document
    // has been seen yet.
    var lastSuffix = ArrayModule.Create(docCount + 1, -1);
    Func<Item> top = () => stack[stack.Count - 1];
    Action<Item> push = item => stack.Add(item);
    Action pop = () => stack.RemoveAt(stack.Count - 1);
    // Finds the innermost stack item whose _i is at or before the document's previous suffix and
    // lowers its df by one. BinarySearch passes each stack element as x, so only its _i matters.
    Action<int> decDf = docid => {
      int _found =
        stack.BinarySearch(top(), new Suffixes.DuplicateSuffix(lastSuffix[docid]));
      int _index;
      if (_found < 0) {
        // No exact match: ~_found is the first item with a larger _i, so the one below it is
        // taken. For stack _i of [0,0,3,7] and last 5, BinarySearch returns ~3 and _index becomes
        // 2.
        _index = ~_found - 1;
      }
      else {
        _index = _found;
      }
      Item _item = stack[_index];
      stack[_index] = new Item(_item._i, _item._k, _item._df - 1);
    };

    // Base item that every later push builds on; its _k of 0 makes the first loop test read
    // lcp[0].
    push(new Item(0, 0, 1));

    return SeqModule.ToArray(generateSuffixes<a>(lcp, doc, lastSuffix, top, push, pop, decDf));
  }


  private static IEnumerable<Tuple<int, int, int, int>> generateSuffixes<a>(a[] lcp, int[] doc, int[] lastSuffix, Func<Item> top, Action<Item> push, Action pop, Action<int> decDf) {
    // Stops at lcp.Length-2 because each step also reads lcp[j + 1].
    for (int j = 0; j <= lcp.Length - 2; j++) {
      if (lastSuffix[doc[j]] != -1) {
        decDf(doc[j]);
      }

      // Set only after decDf, so the search above used the document's previous suffix rather than
      // this one.
      lastSuffix[doc[j]] = j;
      int df = 1;

      // Closes every open interval whose lcp at _k is above the next lcp value. Each closed
      // interval's df is added to the running df, so the enclosing interval inherits the count.
      while (LanguagePrimitives.HashCompare.GenericLessThanIntrinsic<a>(lcp[j + 1], lcp[top()._k])) {
        df = top()._df + df;
        // lbl is the larger of lcp at the interval start and the next lcp. With lcp[top()._i]=1,
        // lcp[j+1]=2 and sil=3, lbl is 2 and the interval is emitted. If lcp[top()._i] were 3, lbl
        // equals sil and nothing is yielded.
        a lbl = (LanguagePrimitives.HashCompare.GenericLessThanIntrinsic<a>(lcp[top()._i], lcp[j + 1]) ? lcp[j + 1] : lcp[top()._i]);
        a sil = lcp[top()._k];
        if (LanguagePrimitives.HashCompare.GenericLessThanIntrinsic<a>(lbl, sil)) {
          // Yields (start _i, end j, _k, accumulated df).
          yield return new Tuple<int, int, int, int>(top()._i, j, top()._k, df);
        }
        pop();
      }

      // Opens the next interval at the surviving top's _k, carrying the accumulated df. Because j
      // + 1 exceeds every _k already on the stack, _i stays nondecreasing from bottom to top,
      // which decDf's BinarySearch relies on.
      push(new Suffixes.Item(top()._k, j + 1, df));
    }
  }
}
