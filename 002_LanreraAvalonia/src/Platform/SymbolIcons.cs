/*
 * Caches rendered symbol images by name, size, weight, scale and render scaling, and renders
 * through the current source on a miss. Gate guards both the source and the cache. Rendering runs
 * outside the lock so a slow source does not block other lookups, and swapping the source with Use
 * empties the cache.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>심볼 아이콘 부품 — 출처를 걸고, 만든 그림은 캐시한다.</summary>
public static class SymbolIcons
{
    private static readonly object Gate = new();
    private static readonly Dictionary<Key, SymbolImage> Cache = new();
    private static ISymbolIconSource _current = new NoSymbolIconSource();

    /// <summary>이 프로세스의 심볼 출처 — 설정 전에는 NoSymbolIconSource.</summary>
    public static ISymbolIconSource Current
    {
        get
        {
            lock (Gate)
            {
                return _current;
            }
        }
    }

    /// <summary>구현을 건다. 이미 만든 그림은 지운다.</summary>
    public static void Use(ISymbolIconSource impl)
    {
        lock (Gate)
        {
            _current = impl;
            Cache.Clear();
        }
    }

    /// <summary>심볼을 만든다 — 이름·크기·배율이 못 미덥거나 렌더가 실패하면 null.</summary>
    public static SymbolImage Get(string name, double pointSize, SymbolWeight weight, SymbolScale scale, double renderScaling)
    {
        // The negated comparisons also reject NaN for the size and the scaling.
        if (string.IsNullOrWhiteSpace(name) || !(pointSize > 0) || !(renderScaling > 0))
        {
            return null;
        }
        var key = new Key(name, pointSize, weight, scale, renderScaling);
        ISymbolIconSource source;
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out SymbolImage hit))
            {
                return hit;
            }
            source = _current;
        }
        SymbolImage created = null;
        try
        {
            // Two threads that miss the same key may both render it; the later write replaces the
            // earlier entry.
            created = source.Render(name, pointSize, weight, scale, renderScaling);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[심볼] {Name} {Size}pt 렌더 실패 — 대체 아이콘으로 그린다", name, pointSize);
        }
        lock (Gate)
        {
            // 굽는 동안 출처가 갈아 끼워졌으면 옛 픽셀을 넣지 않는다
            if (ReferenceEquals(source, _current))
            {
                // A null result, from a failed render or a source with no symbols, is cached too,
                // so that key is not rendered again until Use installs another source.
                Cache[key] = created;
            }
        }
        return created;
    }

    private readonly record struct Key(string Name, double PointSize, SymbolWeight Weight, SymbolScale Scale, double RenderScaling);
}
