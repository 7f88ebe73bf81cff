using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <see cref="WorkflowTemplateStore"/> 과 <see cref="WorkflowPathSandbox"/> 에 MCP membrane 계약(<see cref="IMcpPathSandbox"/>)을 배선한다.
/// 경로 허용 판정은 <see cref="WorkflowPathSandbox"/> 한 곳이 맡는다.
/// </summary>
public sealed class McpPathSandbox : IMcpPathSandbox
{
    public string? ResolvedPath(string? rawPath) => WorkflowTemplateStore.ResolvedPath(rawPath);

    /// <summary>
    /// Allow and deny decisions come only from WorkflowPathSandbox. Any result type other than
    /// allowed or denied is treated as denied.
    /// </summary>
    public McpPathValidation Validate(string path) =>
        WorkflowPathSandbox.Validate(path) switch
        {
            WorkflowPathSandbox.PathValidationResult.Allowed a => McpPathValidation.Ok(a.NormalizedPath),
            WorkflowPathSandbox.PathValidationResult.Denied d => McpPathValidation.Denied(d.Reason),
            _ => McpPathValidation.Denied("경로 검증 실패"),
        };

    /// <summary>
    /// The home directory is read fresh from the environment on every access.
    /// </summary>
    public string? HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
