/*
 * Two immutable records: a web search source (URL, title) and an action (type, detail).
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed record WebSearchSource(string? Url, string? Title);

public sealed record WebSearchAction(string Type, string? Detail);
