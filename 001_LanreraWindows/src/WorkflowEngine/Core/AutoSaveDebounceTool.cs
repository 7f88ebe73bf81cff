using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 에디터 자동 저장 디바운스 순수 로직 — 타이머와 저장 IO는 호출부가 소유.
/// </summary>
public static class AutoSaveDebounceTool
{
    /// <summary>
    /// 자동 저장 디바운스 간격(ms).
    /// </summary>
    public const int DebounceMilliseconds = 1000;

    /// <summary>
    /// 타이머 틱 후 저장 경로 분기. 신규 워크플로우이고 아직 파일에 없으면 Create, 그 외(기존 워크플로우 또는 이미
    /// 파일에 써진 신규)는 Update.
    /// </summary>
    public static WorkflowSaveAction Resolve(bool isNew, System.Func<bool> exists)
        => isNew && !exists() ? WorkflowSaveAction.Create : WorkflowSaveAction.Update;

    /// <summary>
    /// 저장 IO를 UI 스레드에서 실행하도록 넘기는 진입점.
    /// </summary>
    public static void InvokeOnUi(System.Action action) => UiThread.Run(action);
}
