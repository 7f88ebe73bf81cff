/*
 * Exposes HTML rendering of the current insight document as a tool that takes one optional
 * aiComment argument. ExecuteAsync forwards that argument to the insight service and returns its
 * result unchanged, failing with a fixed message when the service is absent.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class RenderInsightHTMLTool : McpToolBase
{
    readonly IMcpServices _s;

    public RenderInsightHTMLTool(IMcpServices s) => _s = s;

    public override string Name => "render_insight_html";
    public override string Description => "Renders the current insight document as email-ready HTML. Can include an AI analysis comment.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["aiComment"] = new(McpParamType.String, "AI qualitative analysis text. If provided, inserted at the top of the HTML."),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Insights == null)
            return McpToolResult.Fail("The insight service is unavailable.");

        // A missing aiComment does not fail the call; it reaches the service as null.
        var aiComment = McpParams.String(p, "aiComment");
        return await _s.Insights.RenderInsightHtmlAsync(aiComment);
    }
}
