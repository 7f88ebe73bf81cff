/*
 * Exposes the full payload of the current insight document as a parameterless tool. ExecuteAsync
 * ignores its arguments and forwards the insight service's result unchanged, or fails with a fixed
 * message when the service is absent.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class GetInsightSummaryTool : McpToolBase
{
    readonly IMcpServices _s;

    public GetInsightSummaryTool(IMcpServices s) => _s = s;

    public override string Name => "get_insight_summary";
    /// <summary>
    /// The description tells the model the payload shape and warns that section data is already
    /// parsed, so it is not decoded a second time.
    /// </summary>
    public override string Description => "Returns the full payload of the current insight document. Under the top-level key \"insight\" it contains id, createdAt, title, period{type,start,end}, accounts, meta, sections[{id, order, type, displayName, data}]. sections[].data is already a parsed JSON object, so do not re-parse it.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        return await _s.Insights.GetInsightSummaryAsync();
    }
}
