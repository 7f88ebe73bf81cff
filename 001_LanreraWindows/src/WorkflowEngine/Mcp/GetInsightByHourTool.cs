/*
 * Exposes the by-time-of-day view of the current insight document as a parameterless tool.
 * ExecuteAsync ignores its arguments and returns the service's result unchanged, or a fixed
 * failure when the service is absent.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class GetInsightByHourTool : McpToolBase
{
    readonly IMcpServices _s;

    public GetInsightByHourTool(IMcpServices s) => _s = s;

    public override string Name => "get_insight_by_hour";
    public override string Description => "Returns received/sent/replied counts by time of day (3-hour blocks).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        return await _s.Insights.GetInsightByHourAsync();
    }
}
