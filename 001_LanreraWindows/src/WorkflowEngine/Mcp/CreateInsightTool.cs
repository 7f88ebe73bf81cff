/*
 * Exposes insight-document creation as the create_insight tool. ExecuteAsync reads period,
 * accounts, title and sections from the call's arguments and passes them to the insight service.
 * The service's result is returned unchanged. A missing service or a null period fails the call
 * before the service is reached.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class CreateInsightTool : McpToolBase
{
    readonly IMcpServices _s;

    public CreateInsightTool(IMcpServices s) => _s = s;

    public override string Name => "create_insight";
    public override string Description => "Creates an insight document for the given period and accounts. After creation the lookup tools (get_insight_*) are immediately available.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["period"] = new(McpParamType.String, "Analysis period: week, month, year, all", true),
        ["accounts"] = new(McpParamType.StringArray, "List of email accounts to analyze. If omitted, all accounts are used."),
        ["title"] = new(McpParamType.String, "Insight document title. Auto-generated if omitted."),
        ["sections"] = new(McpParamType.StringArray, "List of section types to include (snake_case). If omitted, all sections."),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        var period = McpParams.String(p, "period");
        // Only a null period is rejected here. Any other string, including one outside the four
        // listed values, goes to the service as is, while absent optional arguments reach it as
        // null.
        if (period == null)
            return McpToolResult.Fail("period must be one of: week, month, year, all.");

        return await _s.Insights.CreateInsightAsync(period,
            McpParams.StringArray(p, "accounts"),
            McpParams.String(p, "title"),
            McpParams.StringArray(p, "sections"));
    }
}
