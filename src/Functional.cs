/*
 * Result helpers built on F# closures: map, bind, traversal of an array and pairing of array
 * elements. traverse folds right to left with TraverseStep, which calls f and, on Ok, binds the
 * accumulator through PrependTo and ConsOk to cons the value on. A final map with ResultMap and
 * ListToArray turns the Ok list into an array.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

public static partial class Functional
{
    [System.Runtime.CompilerServices.SpecialName]
    public static Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<a, b>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpResult<a, c>, Microsoft.FSharp.Core.FSharpResult<b, c>>> op_LessBangGreater<a, b, c>()
    {
        // Returns an uncurried closure that takes f and then a result and calls Result.Map; an
        // Error passes through unchanged.
        return new ResultMap<a, b, c>();
    }

    /// <summary>
    /// This is the compiled name of the F# &gt;&gt;= operator, Result's bind: f runs only on an Ok
    /// value, and an Error passes through.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public static FSharpResult<b, c> op_GreaterGreaterEquals<a, c, b>(FSharpResult<a, c> result, Microsoft.FSharp.Core.FSharpFunc<a, FSharpResult<b, c>> f)
    {
        return ResultModule.Bind(f, result);
    }

    /// <summary>
    /// Applies f to each item, folding from the right, so the result holds every Ok value in
    /// order, or the leftmost Error.
    /// </summary>
    public static FSharpResult<b[], c> traverse<a, c, b>(Microsoft.FSharp.Core.FSharpFunc<a, FSharpResult<b, c>> f, a[] xs)
    {
        // f runs on every item, even after an Error. With f failing only on 2 over [1;2;3]: 3
        // gives Ok [b3], 2 gives Error e2, and 1 keeps Error e2 because binding an Error skips the
        // cons.
        var folded = ArrayModule.FoldBack(new TraverseStep<a, c, b>(f), xs, FSharpResult<FSharpList<b>, c>.NewOk(FSharpList<b>.Empty));

        // Converts the Ok list to an array; an Error is returned as is.
        return Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<FSharpList<b>, b[]>, FSharpResult<FSharpList<b>, c>>.InvokeFast(op_LessBangGreater<FSharpList<b>, b[], c>(), new ListToArray<b>(), folded);
    }

    /// <summary>
    /// Yields each unordered pair once, with the left item earlier than the right. An array of
    /// length n gives n(n-1)/2 pairs.
    /// </summary>
    public static Tuple<a, a>[] combinations<a>(a[] xs)
    {
        // For three items the pairs come from indices (0,1), (0,2) and (1,2). Empty or single-item
        // input gives an empty array.
        return SeqModule.ToArray(
            from l in Enumerable.Range(0, xs.Length)
            from r in Enumerable.Range(l + 1, xs.Length - l - 1)
            select new Tuple<a, a>(xs[l], xs[r]));
    }

    [Serializable]
    internal partial class ResultMap<a, b, c> : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<a, b>, Microsoft.FSharp.Core.FSharpResult<a, c>, Microsoft.FSharp.Core.FSharpResult<b, c>>
    {
        internal ResultMap()
        {
        }

        public override Microsoft.FSharp.Core.FSharpResult<b, c> Invoke(Microsoft.FSharp.Core.FSharpFunc<a, b> f, Microsoft.FSharp.Core.FSharpResult<a, c> result)
        {
            return ResultModule.Map(f, result);
        }
    }

    [Serializable]
    internal class ConsOk<c, b> : Microsoft.FSharp.Core.FSharpFunc<FSharpList<b>, FSharpResult<FSharpList<b>, c>>
    {
        /// <summary>
        /// The already mapped value that will go on the front of the list.
        /// </summary>
        public b h;

        internal ConsOk(b h)
        {
            this.h = h;
        }

        public override FSharpResult<FSharpList<b>, c> Invoke(FSharpList<b> t)
        {
            return FSharpResult<FSharpList<b>, c>.NewOk(FSharpList<b>.Cons(h, t));
        }
    }

    [Serializable]
    internal class PrependTo<c, b> : Microsoft.FSharp.Core.FSharpFunc<b, FSharpResult<FSharpList<b>, c>>
    {
        /// <summary>
        /// The accumulated result from the items to the right.
        /// </summary>
        public FSharpResult<FSharpList<b>, c> xs;

        internal PrependTo(FSharpResult<FSharpList<b>, c> xs)
        {
            this.xs = xs;
        }

        public override FSharpResult<FSharpList<b>, c> Invoke(b h)
        {
            // If the accumulator is already an Error, that Error is kept and h is dropped.
            return Functional.op_GreaterGreaterEquals<FSharpList<b>, c, FSharpList<b>>(xs, new ConsOk<c, b>(h));
        }
    }

    [Serializable]
    internal partial class TraverseStep<a, c, b> : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<a, FSharpResult<FSharpList<b>, c>, FSharpResult<FSharpList<b>, c>>
    {
        public Microsoft.FSharp.Core.FSharpFunc<a, FSharpResult<b, c>> f;

        internal TraverseStep(Microsoft.FSharp.Core.FSharpFunc<a, FSharpResult<b, c>> f)
        {
            this.f = f;
        }

        public override FSharpResult<FSharpList<b>, c> Invoke(a x, FSharpResult<FSharpList<b>, c> acc)
        {
            // f's Error replaces the accumulator, so an Error from further left wins.
            return Functional.op_GreaterGreaterEquals<b, c, FSharpList<b>>(f.Invoke(x), new PrependTo<c, b>(acc));
        }
    }

    [Serializable]
    internal partial class ListToArray<b> : Microsoft.FSharp.Core.FSharpFunc<FSharpList<b>, b[]>
    {
        internal ListToArray()
        {
        }

        public override b[] Invoke(FSharpList<b> list)
        {
            return ListModule.ToArray(list);
        }
    }
}
