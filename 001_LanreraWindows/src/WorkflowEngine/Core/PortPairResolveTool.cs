using Lanrera.Windows.Views.Workflow.Model;


namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 사용자가 캔버스에서 드래그한 두 포트(쌍)가 실제 데이터 스트림으로 연결 가능한지 판정하고,
/// <see cref="WorkflowEdge"/> 상세에 저장될 <c>(SourceNodeId, DestNodeId, FromOutputIndex, ToInputIndex, Label)</c>
/// 양식으로 변환하는 정적 도구.
///
/// ## 포트 인덱스 매핑
/// <list type="table">
///   <listheader>
///     <term>WorkflowPortKind</term>
///     <description>Index</description>
///   </listheader>
///   <item><term><see cref="WorkflowPortKind.MainInput"/>   </term><description>0</description></item>
///   <item><term><see cref="WorkflowPortKind.MainOutput"/>  </term><description>BranchIndex (0 = 참/첫번째, 1 = 거짓/두번째)</description></item>
///   <item><term><see cref="WorkflowPortKind.DbInput"/>     </term><description>1</description></item>
///   <item><term><see cref="WorkflowPortKind.DbOutput"/>    </term><description>1</description></item>
/// </list>
///
/// ## 연결 규칙 요약
/// 1. 그래프 흐름에는 <b>메인(MainInput/MainOutput)</b>과 <b>DB(DbInput/DbOutput)</b> 라인만 존재한다.
/// 2. 메인 라인은 두 갈래로 나뉜다 &rarr; <see cref="WorkflowPortKind.MainOutput"/> 의 BranchIndex 0/1 로 대응.
///    DB 라인은 분기가 없으며 단일 라인이다 &rarr; Db 포트의 FromOutputIndex/ToInputIndex 는 항상 1.
/// 3. 동일 노드끼리의 연결(Self-Loop)은 금지된다.
/// 4. 동일 흐름 계열끼리만 연결(Main &harr; Main, Db &harr; Db)된다.
/// </summary>
public static class PortPairResolveTool
{
    /// <summary>
    /// 포트가 속한 데이터 흐름 계열(메인 vs DB).
    /// </summary>
    public enum PortFlowCategory { Main = 0, Db = 1 }

    /// <summary>
    /// 포트 신호 방향.
    /// </summary>
    public enum PortDirection { Source, Destination }

    /// <summary>
    /// 정상적으로 구성된 연결 결과.
    /// 호출자는 이 값을 <see cref="WorkflowEdge"/> 생성에 그대로 활용하면 된다.
    /// </summary>
    public sealed record PortPair(
        string SourceNodeId,
        string DestNodeId,
        int FromOutputIndex,
        int ToInputIndex,
        string? Label);

    /// <summary>
    /// 포트 종류로부터 물리 라인(흐름) 계열을 도출한다.
    /// </summary>
    public static PortFlowCategory FlowCategory(WorkflowPortKind kind)
        => kind is WorkflowPortKind.MainInput or WorkflowPortKind.MainOutput
            ? PortFlowCategory.Main
            : PortFlowCategory.Db;

    /// <summary>
    /// 포트 종류로부터 신호 방향을 도출한다.
    /// </summary>
    public static PortDirection Direction(WorkflowPortKind kind)
        => kind is WorkflowPortKind.MainOutput or WorkflowPortKind.DbInput
            ? PortDirection.Source
            : PortDirection.Destination;

    /// <summary>
    /// 두 포트가 동일 흐름 계열이며 서로 다른 노드에 속하고,
    /// 한쪽은 <see cref="PortDirection.Source"/>, 다른 쪽은 <see cref="PortDirection.Destination"/>인 경우에만 <c>true</c>.
    /// </summary>
    public static bool CanConnect(WorkflowCanvasPort a, WorkflowCanvasPort b)
    {
        if (a.NodeId == b.NodeId) return false;                  // self-loopback 금지
        // Category is checked before direction, so a MainOutput-to-DbOutput drag is rejected here
        // even though it pairs a source with a destination.
        if (FlowCategory(a.Kind) != FlowCategory(b.Kind)) return false; // Main vs Db 라인 분리
        if (Direction(a.Kind) == Direction(b.Kind)) return false;       // 같은 방향끼리 연결 금지
        return true;
    }

    /// <summary>
    /// 두 포트로부터 <see cref="WorkflowEdge"/>에 저장할 양식 <see cref="PortPair"/>를 반환한다.
    /// 어느 한쪽 노드를 찾지 못하면 <c>null</c>.
    /// ActionFilter 노드의 메인 출력에서 시작하는 경우 Label 은 "참"/"거짓"이 된다.
    /// </summary>
    public static PortPair? Resolve(WorkflowCanvasPort a, WorkflowCanvasPort b, Func<string, WorkflowNode?> nodeById)
    {
        var aIsSource = Direction(a.Kind) == PortDirection.Source;
        var srcPort = aIsSource ? a : b;
        // srcPort is picked from a's direction only, so when CanConnect has not been checked and
        // both ports share a direction, b becomes the destination regardless of its kind.
        var dstPort = aIsSource ? b : a;

        var srcNode = nodeById(srcPort.NodeId);
        var dstNode = nodeById(dstPort.NodeId);
        // Returns null before any index or label is built if either node id has no matching node.
        if (srcNode is null || dstNode is null) return null;

        // DbInput counts as a source port here, so a DB link runs from the DbInput node to the
        // DbOutput node and both indexes become 1.
        int fromIndex = srcPort.Kind switch
        {
            WorkflowPortKind.MainOutput => srcPort.BranchIndex,
            WorkflowPortKind.DbInput => 1,
            _ => 0,
        };
        // A destination kind outside MainInput/DbOutput falls back to 0, so a mismatched pair
        // still yields a pair instead of failing.
        int toIndex = dstPort.Kind switch
        {
            WorkflowPortKind.MainInput => 0,
            WorkflowPortKind.DbOutput => 1,
            _ => 0,
        };

        string? label = null;
        // Only ActionFilter main outputs get a label; BranchIndex 0 maps to "참" and any other
        // value to "거짓", while other node types keep a null label even on branch 1.
        if (srcPort.Kind == WorkflowPortKind.MainOutput && srcNode.NodeType == WorkflowNodeType.ActionFilter)
            label = srcPort.BranchIndex == 0 ? "참" : "거짓";

        return new PortPair(srcPort.NodeId, dstPort.NodeId, fromIndex, toIndex, label);
    }
}
