using System;
using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Models;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Reference to a stored conversation with a matching snippet.
/// </summary>
public sealed record McpConversationRef(
    string Id,
    string Title,
    DateTime UpdatedAt,
    string Snippet,
    IReadOnlyList<ConversationSnippet>? Snippets = null);
