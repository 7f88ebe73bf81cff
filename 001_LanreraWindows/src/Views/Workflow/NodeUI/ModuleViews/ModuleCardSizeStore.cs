using System.IO;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 노드 패널 "추가 높이" — 노드 설정 창을 끌어내려 키운 만큼을 기억한다.
/// 값은 하나만 저장되며(키는 변경 알림에 실린다), 끌어내리는 동안은 메모리에만 두고 `Commit` 때 디스크에 쓴다.
/// </summary>
internal static class ModuleCardSizeStore
{
    /// <summary>사용자가 쌓을 수 있는 *추가* 높이 상한.</summary>
    public const double MaxExtraHeight = 800;

    /// <summary>`Commit` 때 추가 높이를 이 격자에 반올림한다.</summary>
    public const double SnapStep = 24;

    const string FileName = "workflow-panel-size.json";

    /// <summary>
    /// Null until the first Load; after that it holds the one cached value for every key.
    /// </summary>
    static double? _extra;

    public static string Key(string workflowId, string nodeId) => $"{workflowId}|{nodeId}";

    /// <summary>
    /// The key is ignored: every workflow and node shares the same single extra height.
    /// </summary>
    public static double Get(string key) => Load();

    /// <summary>변경 즉시 알린다(끌어내리는 중) — 창이 실시간으로 따라가도록.</summary>
    public static event Action<string, double>? Changed;

    public static void Set(string key, double extra)
    {
        var clamped = Clamp(extra);
        // Changes under 0.01 are dropped so Changed does not fire again for the same height.
        if (Math.Abs(Load() - clamped) < 0.01) return;
        _extra = clamped; // 디스크는 Commit 때만 쓴다 — 끌어내리는 동안 매 픽셀 쓰지 않도록.
        Changed?.Invoke(key, clamped);
    }

    public static void Commit(string key)
    {
        // Rounds to the 24 grid before writing, e.g. 130 becomes 5 steps = 120 and 137 becomes 6
        // steps = 144; clamping keeps it within 0 to 800.
        Set(key, Math.Round(Load() / SnapStep) * SnapStep);
        try
        {
            // A failed write is logged and the in-memory value stays in use for this session.
            Lanrera.Windows.Utilities.AtomicFile.WriteAllText(
                Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, FileName),
                System.Text.Json.JsonSerializer.Serialize(new { extraHeight = _extra ?? 0 }));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[ModuleCardSizeStore] 추가 높이 저장 실패"); }
    }

    public static void Remove(string key)
    {
        // 디스크 값은 건드리지 않는다.
    }

    public static void Clear()
    {
        // 디스크 값은 보존한다. 워크플로우를 지웠다고 사용자 설정 파일을 파괴하지 않는다.
    }

    static double Load()
    {
        if (_extra is { } cached) return cached;
        var value = 0.0;
        try
        {
            var path = Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, FileName);
            if (File.Exists(path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // A missing file, a missing property or a non-number leaves the value at 0.
                if (doc.RootElement.TryGetProperty("extraHeight", out var e) && e.TryGetDouble(out var v))
                    value = v;
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[ModuleCardSizeStore] 추가 높이 읽기 실패 — 0 으로 시작"); }
        // Even a value read from disk is clamped, so a hand-edited 1000 loads as 800.
        _extra = Clamp(value);
        return _extra.Value;
    }

    private static double Clamp(double v) => Math.Max(0, Math.Min(MaxExtraHeight, v));
}
