/*
 * Exposes the per-account view of the current insight document as a parameterless tool.
 * ExecuteAsync ignores its arguments and returns the insight service's result unchanged, or a
 * fixed failure when no service is available.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class GetInsightByAccountTool : McpToolBase
{
    readonly IMcpServices _s;

    public GetInsightByAccountTool(IMcpServices s) => _s = s;

    public override string Name => "get_insight_by_account";
    public override string Description => "Returns per-account received/sent counts, read rate, after-hours ratio, and category breakdown.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        return await _s.Insights.GetInsightByAccountAsync();
    }
}
