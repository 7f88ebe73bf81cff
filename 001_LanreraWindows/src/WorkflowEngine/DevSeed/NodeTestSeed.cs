using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.DevSeed;

/// <summary>
/// 노드테스트 시드에 들어갈 값들 — 과녁(내 캘린더·첫 조직).
/// </summary>
/// <param name="Account">워크플로우를 넣을 계정(메일).</param>
/// <param name="CalendarId">일정 노드의 과녁 캘린더 — 없으면 일정 워크플로우를 건너뛴다.</param>
/// <param name="OrganizationId">조직 노드의 과녁 조직 — 없으면 조직 워크플로우를 건너뛴다.</param>
public sealed record NodeTestSeedInput(string Account, string? CalendarId, string? OrganizationId);

/// <summary>한 노드가 어떤 함수를 건다 — 노드별 전부 거느냐, 대표 하나만 거느냐.</summary>
/// <param name="IsPrimary">그 종류의 대표 함수(execute/default)인지. false 면 그 종류의 나머지 전부.</param>
public sealed record NodeTestFunction(
    string Workflow, string NodeId, WorkflowNodeType NodeType, string Function, bool IsPrimary);

/// <summary>
/// 노드 시험 세트 한 벌 — 검수에 넣을 워크플로우들과 넣은 뒤에 다시 열어 검증할 맥락(시트·노드별 함수).
/// </summary>
public sealed class NodeTestSeed
{
    /// <summary>
    /// Sheets are linked to these workflows by WorkflowId; the seeder saves only sheets whose id
    /// matches a workflow it created.
    /// </summary>
    public List<WorkflowDefinition> Workflows { get; } = new();
    public List<WorkflowDataSheet> Sheets { get; } = new();
    /// <summary>
    /// Not used by the seeder; kept for checking the seeded set afterwards.
    /// </summary>
    public List<NodeTestFunction> Functions { get; } = new();

    /// <summary>넣지 않은 이유가 있는 것들 — 과녁이 없던 노드 등.</summary>
    public List<string> Skipped { get; } = new();
}
