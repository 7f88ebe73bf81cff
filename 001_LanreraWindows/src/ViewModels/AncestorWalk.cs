/*
 * Walks a parent chain from start through next and returns true as soon as match accepts a node,
 * the start included. A chain that revisits an object (compared by reference) or passes maxDepth
 * stops with false after reporting to onGuard.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Lanrera.Windows.ViewModels;

public static class AncestorWalk
{
    public const int DefaultMaxDepth = 256;

    public static bool AnyAncestor<T>(T? start, Func<T, T?> next, Func<T, bool> match,
        Action<string>? onGuard = null, int maxDepth = DefaultMaxDepth) where T : class
    {
        if (start is null) return false;
        if (next is null) throw new ArgumentNullException(nameof(next));
        if (match is null) throw new ArgumentNullException(nameof(match));
        var seen = new HashSet<T>(ReferenceComparer<T>.Instance);
        T? step = start;
        var depth = 0;
        while (step is not null)
        {
            // Match is tested before the revisit check, so a node reached twice can still return
            // true.
            if (match(step)) return true;
            if (!seen.Add(step))
            {
                onGuard?.Invoke($"부모 사슬에 고리가 있다 — 깊이 {depth} 에서 끊는다");
                return false;
            }
            // Start counts as depth 0, so the default of 256 lets 257 nodes be tested before
            // stopping.
            if (depth >= maxDepth)
            {
                onGuard?.Invoke($"부모 사슬이 {maxDepth} 단계를 넘었다 — 끊는다");
                return false;
            }
            step = next(step);
            depth++;
        }
        return false;
    }

    private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new();
        public bool Equals(T? a, T? b) => ReferenceEquals(a, b);
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
