using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// CGPoint를 대체하는 간단한 구조체.
/// </summary>
public readonly record struct WorkflowPoint(double X, double Y)
{
    public static readonly WorkflowPoint Zero = new(0, 0);
}

/// <summary>
/// 캔버스 위 하나의 노드.
/// </summary>
public sealed class WorkflowNode
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public WorkflowNodeType NodeType { get; set; }
    public string Name { get; set; }
    public WorkflowPoint Position { get; set; } = WorkflowPoint.Zero;
    public Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig Config { get; set; } = new();

    // 빈 배열 = 기본 출력 포트만 사용. { "TRUE", "FALSE" } = IF 노드의 2-포트 분기.
    public string[] OutputBranchLabels { get; set; }

    // 트리거 노드가 붙은 워크플로우 내 대상 노드 ID. null이면 독립 트리거(또는 액션 노드).
    public string? AttachedToNodeId { get; set; }

    // true면 사용자가 배치한 위치 = 의도 위치(layout별). load()의 "위치 정합성 강제 검증"은
    // 수작업 노드까지 레이어 레인으로 밀어내 사용자가 배치한 위치가 파일에 박히지 않았다 —
    // 닫았다 열 때마다 레인이 되돌아가던 버그의 정체. false는 검증기가 레인으로 옮긴 합성 위치.
    public bool ManuallyPositioned { get; set; }

    // 왕복 보존 슬롯(왕복 계약: _reference/ROUND_TRIP.md). Decoder가 알지 못하는 와이어 필드의
    // 원본 문자열을 저장하고, Encoder가 끝에 그대로 다시 내보낸다(다른 필드의 직렬화 위치 불변 —
    // 슬롯을 비워 재직렬화해도 결과가 같다는 것이 v4 회귀 픽스처 pin 검증이다).
    public string UnknownWireFieldsJson { get; set; }

    // WorkflowNodeConfig의 모델 미매핑 필드.
    public string UnknownConfigFieldsJson { get; set; }

    public WorkflowNode(WorkflowNodeType nodeType, string name = null)
    {
        NodeType = nodeType;
        // Without a name, the node falls back to the raw value of its type.
        Name = name ?? nodeType.RawValue();
    }

    public bool IsStandalone => AttachedToNodeId is null;

    // Swift의 3개 분기와 동치 — 네 번째 원시 조건(mode==automation) 없음.
    public bool IsParasiticTrigger =>
        NodeType.Category() == WorkflowNodeCategory.Trigger
        && (Config.TriggerAttachMode == true || AttachedToNodeId != null);

    // 트리거 노드가 호스트 노드에 붙어있는지 (독립 트리거가 아님)
    public bool IsAttachedTrigger =>
        NodeType.Category() == WorkflowNodeCategory.Trigger && AttachedToNodeId != null;

    // 목적지 룰: 기생 트리거는 어떤 기록에서도 실행기에 도달하면 안 된다.
    // 부착 모드인데 호스트가 없는 트리거를 노드 자신이 판정하는 술어.
    public bool IsParasiticUnattached =>
        NodeType.Category() == WorkflowNodeCategory.Trigger
        && Config.TriggerAttachMode == true
        && AttachedToNodeId is null;

    /// <summary>
    /// 보조 포트(데이터시트/바인딩, in1)를 받을 수 있는 호스트인가.
    /// 캔버스(데이터시트 드래그), 실행기, 검증, 출력 재매핑이 이 식별자를 각자 하드코딩해 호스트 집합이
    /// 서로 어긋났다 — 규칙은 여기 하나다: 보조 포트가 있는 노드는 트리거·종료가 아니고,
    /// 데이터시트 계열은 자기 출력이 곧 노드 결과이므로 호스트가 될 수 없다.
    /// </summary>
    public bool IsHostEligibleForAuxBindingPorts
    {
        get
        {
            var category = NodeType.Category();
            // Triggers and end nodes never take the aux port; after that, only the datasheet
            // family is shut out.
            if (category is WorkflowNodeCategory.Trigger or WorkflowNodeCategory.End) return false;
            return !NodeType.IsDataSheetFamily();
        }
    }

    /// <summary>
    /// DB(데이터시트) 채널 참여 노드 여부: 호스트 자격이 있는 노드 또는 데이터시트 계열.
    /// 캔버스 최대 1개 속성 검증의 분모가 이 술어다 — 보조포트로 DB를 쥔 호스트까지 분모에 들지
    /// 않으면 좌우 최대 1개 검증이 모수를 잃어 사실상 무력화된다.
    /// </summary>
    public bool ParticipatesInDbChannel =>
        NodeType.IsDataSheetFamily() || IsHostEligibleForAuxBindingPorts;

    public bool IsDataSheetFamily => NodeType.IsDataSheetFamily();

    // 액션룸이 rawValue 문자열로 분류하던 "바인딩" 여부의 단일 출처.
    public bool IsBindingDataSheet =>
        NodeType == WorkflowNodeType.ActionDataSheet && (Config.DataSheetNodeRole ?? Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Binding) == Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Binding
        || NodeType == WorkflowNodeType.ActionBindingDataSheet;

    /// <summary>
    /// 데이터시트 노드의 실행 role. 레거시(본체 + DataSheetForEachRow)는 행 순회로 보정한다 —
    /// 실행기(ActionDataSheetHandler.ResolveRole)의 invariant. 실행 경로는 친족 3종
    /// 데이터시트만 뜨므로(위저드 보조 포트는 호스트 Config에 복사), 캔버스가 이것으로 실행 중심의
    /// 시각 채널을 판정할 수 있다 — 검증기가 Config을 실행 순서로 훑으므로(WorkflowCanvasValidator)
    /// 방향도 실행과 같다.
    /// </summary>
    public Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole? ResolvedDataSheetRole =>
        NodeType switch
        {
            WorkflowNodeType.ActionLoopDataSheet => Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Loop,
            WorkflowNodeType.ActionBindingDataSheet => Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Binding,
            WorkflowNodeType.ActionDataSheet => Config.DataSheetNodeRole
                ?? (Config.DataSheetForEachRow == true
                    ? Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Loop
                    : Lanrera.Windows.WorkflowEngine.Config.DataSheetNodeRole.Binding),
            _ => null,
        };

    /// <summary>
    /// 노드 종류별 Config 기본값 — 매핑 원본은 WD의 「노드 종류 ↔ Config 필드 매핑」 표.
    /// 호출처는 목록에서 종류를 갈아 끼운 뒤 한 줄로 쓸 수 있어야 한다.
    /// 분리 규칙: 친족(본체·루프)과 바인딩을 한 노드의 종류 교체로 섞지 않는다 —
    /// 바인딩으로 전환하면 보조포트·EachRow·NodeRole이 바인딩의 값으로 정해지고, 친족으로 돌아오면
    /// 루프 여부는 바인딩으로 처리한 적 없는 EachRow가 남게 둔다.
    /// </summary>
    public void ApplyDatabaseNodeTypeDefaults()
    {
        // Other types are left alone, so moving back from binding to the base type keeps the
        // EachRow value binding set.
        switch (NodeType)
        {
            case WorkflowNodeType.ActionLoopDataSheet:
                // 루프: 행 순회로 기록. EachRow는 종류 단일 출처 — 이 한 줄으로 버튼 방/Inspector UI까지 루프가 된다.
                Config.DataSheetMode = Lanrera.Windows.WorkflowEngine.Config.DataSheetMode.Read;
                Config.DataSheetForEachRow = true;
                Config.DataSheetAction = Lanrera.Windows.WorkflowEngine.Config.DataSheetAction.ReadFromSheet;
                // The role is cleared because the node type itself now fixes the role.
                Config.DataSheetNodeRole = null;
                break;
            case WorkflowNodeType.ActionBindingDataSheet:
                // 바인딩: 행을 순회하지 않고 보조포트로 받은 DB를 실행 변수/로컬 테이블에 매핑.
                Config.DataSheetMode = Lanrera.Windows.WorkflowEngine.Config.DataSheetMode.Read;
                Config.DataSheetForEachRow = false;
                Config.DataSheetAction = Lanrera.Windows.WorkflowEngine.Config.DataSheetAction.ReadFromSheet;
                Config.DataSheetNodeRole = null;
                break;
        }
    }
}

/// <summary>
/// 노드 in1(보조 포트) 바인딩의 유일한 정본 술어/핸들.
/// 출처: 동작 계약 §35 — in1 연결 자체가 바인딩의 단일 정본(1제품급 코어 계약) —
/// 제거 전에는 Config.BindToSource나 노드 종류로 바인딩을 판단하지 않고, 재매핑도 정본의 몫이다.
/// 정본이 read/write 후보군·유실 경고·크로스 사용 가이드를 한 번에 푸는 자리이기 때문이다.
/// </summary>
public static class WorkflowBindingConnectionExtensions
{
    /// <summary>
    /// 이 노드의 in1으로 들어오는 바인딩 연결. 계약 §35: in1 연결 자체가 바인딩의 정본이므로
    /// Config가 아니라 연결의 정의로 표현한다(UI/경고 문자열 조립과 분리).
    /// </summary>
    public static bool HasIncomingBindingConnection(this WorkflowNode node, IEnumerable<WorkflowConnection> connections) =>
        connections.Any(c => c.ToNodeId == node.Id && c.ToInputIndex == 1);

    /// <summary>이 노드의 출력 포트 1에서 나가는(바인딩 소스) 연결 — 소스가 의존하는 값 추적용.</summary>
    public static bool HasOutgoingBindingConnection(this WorkflowNode node, IEnumerable<WorkflowConnection> connections) =>
        connections.Any(c => c.FromNodeId == node.Id && c.FromOutputIndex == 1);
}

/// <summary>
/// 조건 분기 포트의 시각 라벨 — 표시 전용.
/// 분기 식별은 항상 포트 인덱스(0=참/yes, 1=거짓/no)이며 라벨 문자열로 식별하지 않는다
/// (참/거짓 표시 계약 — 계약 문서 12.3/12.6).
/// </summary>
public static class WorkflowBranchLabel
{
    public const string TrueLabel = "참";
    public const string FalseLabel = "거짓";

    /// <summary>출력 포트 인덱스의 IF 전용 시각 라벨. 그 외(일반 출력 포트)는 null.</summary>
    public static string? ForOutputIndex(int index) => index switch
    {
        0 => TrueLabel,
        1 => FalseLabel,
        _ => null,
    };
}

/// <summary>노드 부착 관계의 단일 정본 — AttachedToNodeId 필드 직접 조회를 이 확장으로 대체.</summary>
public static class WorkflowNodeAttachExtensions
{
    /// <summary>이 노드가 호스트로 삼은 첫 부착 트리거 — 어떤 트리거가 의미적으로 첫 번째인가의 정본 규칙(§31-3).</summary>
    public static WorkflowNode? AttachedTrigger(this IEnumerable<WorkflowNode> nodes, string hostId) =>
        nodes.FirstOrDefault(n => n.AttachedToNodeId == hostId && n.NodeType.Category() == WorkflowNodeCategory.Trigger);
}
