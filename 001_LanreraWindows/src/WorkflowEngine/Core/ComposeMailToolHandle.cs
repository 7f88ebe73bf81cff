namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일작성 도구 핸들 — 노드당 새 핸들(한 실행의 계약).
/// </summary>
public sealed class ComposeMailToolHandle : IToolHandle, IDisposable
{
    /// <summary>
    /// The name is kept only for identification; the handle holds no other resource.
    /// </summary>
    public string ToolName { get; }
    public bool IsReleased { get; private set; }

    internal ComposeMailToolHandle(string toolName)
    {
        ToolName = toolName;
    }

    /// <summary>
    /// Idempotent: calling Release or Dispose again only sets the same flag.
    /// </summary>
    public void Release() => IsReleased = true;
    public void Dispose() => Release();
}
