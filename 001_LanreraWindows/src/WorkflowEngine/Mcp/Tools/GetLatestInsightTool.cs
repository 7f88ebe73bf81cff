/*
 * Serves a previously saved insight through the Insights service, passing the optional period
 * filter through. When that service is absent, it returns a failure that steers the model toward
 * create_insight.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Returns the user's most recently SAVED insight document without recomputing it, and loads
/// it into the current context via <see cref="IMcpServices.Insights"/> so the
/// <c>get_insight_*</c> lookup tools become available.
/// </summary>
public sealed class GetLatestInsightTool : McpToolBase
{
    private readonly IMcpServices _s;
    public GetLatestInsightTool(IMcpServices s) { _s = s; }

    public override string Name => "get_latest_insight";
    public override string Description =>
        "Returns the user's most recently SAVED insight document (already computed) without " +
        "recreating it, and loads it into the current context so the get_insight_* lookup tools " +
        "become available. Prefer this over create_insight when the user asks about insights they " +
        "already have — only fall back to create_insight if this reports no saved insight exists.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["period"] = new(McpParamType.String,
                "Optional period filter: week, month, year, all. If omitted, returns the single most recent saved insight of any period.",
                false),
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // A null Insights service is reported as "no saved insight yet", not as a service outage.
        if (_s.Insights is null)
            return McpToolResult.Fail("No saved insight document exists yet — the user has not generated any insight. To make one use create_insight, but note an empty mailbox cannot produce an insight.");
        // The period is not validated here and is passed as null when omitted. The service's
        // result is returned unchanged.
        return await _s.Insights.GetLatestInsightAsync(McpParams.String(p, "period"));
    }
}
