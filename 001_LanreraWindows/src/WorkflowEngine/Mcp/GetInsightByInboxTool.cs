/*
 * Exposes the per-inbox view of the current insight document as a parameterless tool. ExecuteAsync
 * ignores its arguments and returns the service's result unchanged, or a fixed failure when the
 * service is absent.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class GetInsightByInboxTool : McpToolBase
{
    readonly IMcpServices _s;

    public GetInsightByInboxTool(IMcpServices s) => _s = s;

    public override string Name => "get_insight_by_inbox";
    public override string Description => "Returns per-inbox (category) received/sent/replied counts and reply rate.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        return await _s.Insights.GetInsightByInboxAsync();
    }
}
