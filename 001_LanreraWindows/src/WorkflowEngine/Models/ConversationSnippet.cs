using System;

namespace Lanrera.Windows.WorkflowEngine.Models;

/// <summary>
/// Single turn in the AI conversation
/// </summary>
/// <param name="Role">user / assistant / system</param>
/// <param name="Content">Message content</param>
public sealed record ConversationSnippet(string Role, string Content)
{
    /// <summary>
    /// Turn id (auto-generated).
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
}
