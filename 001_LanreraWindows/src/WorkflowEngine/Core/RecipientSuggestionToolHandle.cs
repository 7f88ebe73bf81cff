namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// <see cref="RecipientSuggestionManager.Acquire"/>가 발급하는 추출 도구 핸들.
/// <see cref="Dispose"/> 하면 해제됨(<see cref="IsReleased"/>)으로 표시된다.
/// </summary>
public sealed class RecipientSuggestionToolHandle : IDisposable
{
    public string ToolName { get; }

    public bool IsReleased { get; private set; }

    internal RecipientSuggestionToolHandle(string toolName)
    {
        ToolName = toolName;
    }

    /// <summary>
    /// Disposing is idempotent. It only sets the flag and frees nothing else.
    /// </summary>
    public void Dispose() => IsReleased = true;
}
