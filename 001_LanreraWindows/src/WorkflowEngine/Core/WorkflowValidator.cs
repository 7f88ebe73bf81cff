/*
 * Static front for workflow checks that forwards every call unchanged to GraphValidatorTool.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로 검증 정적 진입점 — 모든 호출을 <see cref="GraphValidatorTool"/> 에 위임한다.
/// </summary>
public static class WorkflowValidator
{
    /// <summary>
    /// Passes the localization manager on. This class keeps no state of its own.
    /// </summary>
    public static void Configure(LocalizationManager manager) => GraphValidatorTool.Configure(manager);

    public static List<ValidationIssue> Validate(WorkflowDefinition workflow) => GraphValidatorTool.Validate(workflow);

    public static bool CanExecute(WorkflowDefinition workflow) => GraphValidatorTool.CanExecute(workflow);

    public static List<ValidationIssue> Errors(WorkflowDefinition workflow) => GraphValidatorTool.Errors(workflow);
}
