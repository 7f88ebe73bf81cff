using System;
using System.Collections.Generic;
using System.IO;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// 워크플로 편집기의 로컬 보기 설정(팔레트 숨김·노드별 캔버스 시야) — PC별 로컬, 서버 동기화·계정 미연동.
/// EmailUiPrefs와 같은 규율: 검증된 JSON 단일 파일 + 쓰기 때 디스크의 시야 항목을 합친다(쓰기에서만 디스크를 읽는다).
/// 식별은 워크플로 ID — 표시 약어(WorkflowDisplay.Abbrev)는 바뀔 수 있어 식별자로 쓰지 않는다.
/// </summary>
public static class WorkflowEditorPrefs
{
    private sealed class Data
    {
        /// <summary>캔버스 노드 뭉치 숨김(편집기의 ⧉ 토글) — 기본 표시.</summary>
        public bool PaletteCollapsed { get; set; }
        /// <summary>워크플로 ID → 마지막 시야(사용자가 잡은 확대·이동).</summary>
        public Dictionary<string, CanvasView>? Canvas { get; set; }
    }

    private sealed class CanvasView
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double Scale { get; set; }
    }

    /// <summary>
    /// The file is read once per process; later reads use this cache, and only Save looks at the
    /// disk again.
    /// </summary>
    private static Data? _cache;

    private static string Path => System.IO.Path.Combine(AppDataFolder.Root, "workflow-editor-prefs.json");

    /// <summary>날개 채팅 열림 알림 — 편집기 컨테이너가 받아 노드 뭉치를 모두 접는다.
    /// 구독자 밖 호출은 구독이 없을 뿐 무해하다.</summary>
    public static event Action? ChatOpened;

    public static void NotifyChatOpened()
    {
        try
        {
            ChatOpened?.Invoke();
        }
        catch (Exception ex)
        {
            // 한 구독자의 예외가 호출부(날개 열림·PC 전환)로 번지지 않는다.
            Log.Warning("[워크플로/팔레트] 채팅 열림 알림 처리 실패 — {Kind}", ex.GetType().Name);
        }
    }

    public static bool PaletteCollapsed
    {
        get => Load().PaletteCollapsed;
        // An unchanged value returns early, so setting the same value again does not rewrite the
        // file.
        set { var d = Load(); if (d.PaletteCollapsed == value) return; d.PaletteCollapsed = value; Save(d); }
    }

    /// <summary>이 워크플로의 저장된 시야. 없거나 이상하면(비유한) false — 호출부가 최초(전체 보기)로 잡는다.</summary>
    public static bool TryGetCanvas(string? workflowId, out double offsetX, out double offsetY, out double scale)
    {
        offsetX = offsetY = 0;
        scale = 1;
        if (string.IsNullOrEmpty(workflowId)
            || Load().Canvas?.GetValueOrDefault(workflowId) is not { } v) return false;
        // 저장 파일이 손으로 고쳐지거나 이상해도(비유한·0/음수 배율) 줌 계산이 NaN으로 터지지 않게 걸러낸다.
        if (!double.IsFinite(v.OffsetX) || !double.IsFinite(v.OffsetY) || !double.IsFinite(v.Scale)) return false;
        // A finite but zero or negative scale is still accepted with a scale of 1, so the saved
        // offsets are kept.
        offsetX = v.OffsetX; offsetY = v.OffsetY; scale = v.Scale > 0 ? v.Scale : 1;
        return true;
    }

    /// <summary>이 워크플로의 시야 저장 — 값이 바뀔 때만 쓴다(같은 값의 반복 기록은 디스크에 쓰지 않는다).</summary>
    public static void SetCanvas(string? workflowId, double offsetX, double offsetY, double scale)
    {
        if (string.IsNullOrEmpty(workflowId)) return;
        // Rejecting non-finite values and scales of zero or below keeps the file valid for
        // TryGetCanvas.
        if (!double.IsFinite(offsetX) || !double.IsFinite(offsetY) || !double.IsFinite(scale) || scale <= 0)
        {
            Log.Debug("[편집기 설정] 캔버스 저장 건너뜀 — 값이 이상하다 wf={Wf} scale={Scale}",
                ActionLog.Id(workflowId), scale);
            return;
        }
        var d = Load();
        // Ordinal comparison makes workflow IDs case-sensitive keys.
        d.Canvas ??= new Dictionary<string, CanvasView>(StringComparer.Ordinal);
        // Exact double equality is used, so any small pan or zoom change counts as a change and is
        // written.
        if (d.Canvas.TryGetValue(workflowId, out var cur) && cur.OffsetX == offsetX && cur.OffsetY == offsetY
            && cur.Scale == scale) return;
        d.Canvas[workflowId] = new CanvasView { OffsetX = offsetX, OffsetY = offsetY, Scale = scale };
        Save(d);
    }

    private static Data Load()
        => _cache ??= File_.Load() ?? new Data();

    /// <summary>이 프로세스의 값을 써넣되(EmailUiPrefs의 SaveSerialized와 같은 규율) 디스크에만 있는 시야 키는
    /// 보존한다(시야 키 집합을 합친다, 같은 키는 이 프로세스 값). 쓰기에서만 디스크를 읽는다.</summary>
    private static void Save(Data d)
    {
        try
        {
            Directory.CreateDirectory(AppDataFolder.Root);
            File_.Save(() => d, disk =>
            {
                // The merge step only adds disk-only keys, and PaletteCollapsed always takes this
                // process's value.
                if (disk.Canvas is null) return;
                d.Canvas ??= new Dictionary<string, CanvasView>(StringComparer.Ordinal);
                foreach (var kv in disk.Canvas)
                    d.Canvas.TryAdd(kv.Key, kv.Value); // 같은 워크플로는 이 프로세스 값(로컬 조작) 유지에도 디스크 키만 가진 항목은 보존
            });
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the cache keeps the new value, so this process still
            // sees it.
            Log.Debug("[편집기 설정] 저장 실패 code={Code}", ex.GetType().Name);
        }
    }

    private static readonly GuardedJsonFile<Data> File_ = new(() => Path, "[편집기 설정]");
}
