using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Config;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>워크플로우의 계산 범위(Execution Surface) — 엔진의 실제 동작 판정 one-source.
///
/// 실행 칸 = 비-활성(감시) 노드 ∪ 활성 노드 ∪ Enable-UI 노드(사람 응답 경로). 이 칸에 든
/// 설정은 저장되는 즉시 다음 실행부터 그대로 반영되는 운영 설정, 칸 밖 설정은 실행과
/// 무관한 UI 설정이다. 칸 바깥 수정은 Enabled 플래그를 보존하는 "표시만 갱신" 1경로
/// (UI 가 ApplyingConfigPatch 로 표시 갱신 경계를 걸고 호출하는 UI-전용 저장 경로)으로
/// 감지된 원격 변경을 앗아가지 않는다.
///
/// 폐쇄망(HolderNetwork) 등 영구 사유는 본 판정이 아닌 별도 스토어라 지문과 직교하고,
/// 아이콘 등 순수 UI 설정(HoldAffectingNodeTypes 와 **경계가 다른** 별개 union)은 칸
/// 밖이라 표시만.
///
/// 원격 변경의 표시/보류 분류 규칙(리뷰 대기 보관 트리거):
///   • 로컬 정의 없음 + 내려온 정의에 활성 노드 있음 → 사유 newActing
///   • 로컬 비활성 → remoteEnable(외부 유입은 무조건 보수적 리뷰)
///   • 로컬 활성 + 칸 지문 차이 → surface
///   • 로컬 활성 + 칸 지문 동일 → 칸 밖 설정 → 표시만 갱신
/// 이 판정은 **권장 1/강제 1 모델의 강제 승인 신호가 아니다** — 강제는 발신처(서버)가
/// `WorkflowPayload.forced` 로 명시한다(`WorkflowReceivedPipeline`).</summary>
public static class WorkflowExecutionSurface
{
    // 지문 계산용 JsonSerializerOptions(HoldAffectingSignature 원장 표본과 직렬 형태 호환 — a4c15f06 3자 호환)
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>활성 노드 = 외부 세계를 "행위"하는 노드. 개수/동작 파라미터는 칸 안.
    ///
    /// **활성 판정의 단일 원천** — 이 메서드의 case 패턴이 바로 활성 집합의 소스
    /// 오브 트루스다(macOS `holdReason`(WorkflowDataModels.swift:598-651,4-1da173d
    /// H축)의 로컬 활성 분류(609-627행, actionLiterals) 이식). 활성 노드 타입을
    /// 추가·제거할 때는 이 case 목록을 함께 고친다 — 지문·최소권한공시 등 소비처는
    /// 그대로 따른다.</summary>
    public static bool IsActing(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionComposeMail or WorkflowNodeType.ActionMailEdit
            or WorkflowNodeType.ActionMailClassify or WorkflowNodeType.ActionAttachment
            or WorkflowNodeType.ActionCalendar
            or WorkflowNodeType.ActionAPIRequest or WorkflowNodeType.ActionFile
            or WorkflowNodeType.ActionBulkMail
            or WorkflowNodeType.ActionWebCrawl or WorkflowNodeType.ActionCalendarPropose => true,
        _ => false,
    };

    /// <summary>활성 노드가 하나라도 있는가</summary>
    public static bool HasActingNodes(WorkflowDefinition def) => def.Nodes.Any(n => IsActing(n.NodeType));

    /// <summary>실행 칸에 속하는가 — 감시 노드, 활성 집합, 또는 Enable-UI 노드(수신자 추천·사람 승인).
    /// 추천 반영·경로 승인 노드를 사용자가 켜면 지문이 변해 기존 승인/신뢰가 마르므로, 실행에
    /// 나타나는 모든 표면을 칸에 넣어 **stale 승인·신뢰로 새는 경로를 없앤다**
    /// (통합 설계서 4-1 §3.2 — 의도적 경계 보수화).</summary>
    private static bool InSurface(WorkflowNode node) =>
        node.NodeType.Category() == WorkflowNodeCategory.Trigger || IsActing(node.NodeType)
        || node.NodeType is WorkflowNodeType.ActionRecipientSuggestion or WorkflowNodeType.ActionHumanApproval;

    /// <summary>실행 칸 지문 — 표시 정의/로컬 수신본이 일치하는지 비교</summary>
    public static string Fingerprint(WorkflowDefinition def) => FingerprintOf(def, def.Nodes.Where(InSurface), includeEdges: false);

    /// <summary>전체 정의 지문 = 실행 칸 지문 + 간선 전체.
    ///
    /// 강제 relocked **rebase 의 1차 판정값** — 이 지문으로 강제 정의의 계산 범위 불변식을
    /// 지키려 했지만, 간선이 칸 밖이라 "칸(로드 시 주입된 서버 지문) 불변 유지 무잠금
    /// 갱신 허용" 정의에 한 번 더 부족하다(관문 심의 잔여). 1차로 실행(`Fingerprint`),
    /// 결정타가 본문(본 서명) — 벡터는 모양이 같으나 행동이 상이하다.
    /// rebase 는 relocked 된 로컬 에디터 정의의 **전체** 지문으로 판정한다(열거 우회 0):
    /// Edit-mode 저장이 `Preserve*Config`(트리거 전체·활성 노드 config·EnableSchedule 보존)
    /// + 간선 표시 전용을 영속화하므로 그 지문이 순수 표시 편집에서 불변 — 운영 설정·간선
    /// 변경은 강제 직전 정의와 어긋나 기존 relocked 가 유지된다.</summary>
    public static string FullFingerprint(WorkflowDefinition def) => FingerprintOf(def, def.Nodes, includeEdges: true);

    /// <summary>지문 본체 — 포함 노드(config 포함)의 정규 형태 + (전체 지문이면) 간선 정규화</summary>
    private static string FingerprintOf(
        WorkflowDefinition def, IEnumerable<WorkflowNode> included, bool includeEdges)
    {
        var nodes = new JsonArray();
        // Nodes are sorted by ordinal id so the same node set gives the same fingerprint in any
        // list order.
        foreach (var n in included.OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            nodes.Add(new JsonObject
            {
                ["id"] = n.Id,
                ["type"] = n.NodeType.RawValue(),
                ["attachedTo"] = n.AttachedToNodeId,
                ["config"] = Canonical(JsonSerializer.SerializeToNode(n.Config, Opts)),
            });
        }
        var root = new JsonObject { ["nodes"] = nodes };
        if (includeEdges)
        {
            var edges = new JsonArray();
            // Edges are sorted on every field, label last with null taken as "", so reordering
            // connections never changes the full fingerprint.
            foreach (var c in def.Connections
                .OrderBy(c => c.FromNodeId, StringComparer.Ordinal)
                .ThenBy(c => c.ToNodeId, StringComparer.Ordinal)
                .ThenBy(c => c.FromOutputIndex)
                .ThenBy(c => c.ToInputIndex)
                .ThenBy(c => c.Label ?? "", StringComparer.Ordinal))
            {
                edges.Add(new JsonObject
                {
                    ["from"] = c.FromNodeId, ["to"] = c.ToNodeId,
                    ["out"] = c.FromOutputIndex, ["in"] = c.ToInputIndex, ["label"] = c.Label,
                });
            }
            root["edges"] = edges;
        }
        // Canonicalizing the root also drops an empty nodes or edges array. An empty definition
        // therefore gives "{}", the same as the fallback.
        return Canonical(root)?.ToJsonString() ?? "{}";
    }

    /// <summary>키 정렬 + null·빈 객체·빈 배열·빈 문자열 값 제거 — 파생값이라 서버 표본과 무관</summary>
    private static JsonNode? Canonical(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                // A new object is built rather than reordering in place, which keeps the input
                // tree unchanged.
                var sorted = new JsonObject();
                foreach (var (k, v) in o.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    var c = Canonical(v);
                    // A value is dropped when it is null, "", {} or [] after its own children are
                    // canonicalized, so an object holding only empty fields vanishes entirely.
                    if (!IsEmpty(c)) sorted[k] = c;
                }
                return sorted;
            case JsonArray arr:
                var a = new JsonArray();
                // Array elements are never dropped, even when empty, because position inside an
                // array carries meaning.
                foreach (var e in arr) a.Add(Canonical(e));
                return a;
            default:
                // Scalars are cloned because a JsonNode can have only one parent and this one
                // still belongs to the source tree.
                return node?.DeepClone();
        }
    }

    /// <summary>
    /// Only a string can count as empty among scalars; 0 and false are kept, so they still differ
    /// from a missing value.
    /// </summary>
    private static bool IsEmpty(JsonNode? node) => node switch
    {
        null => true,
        JsonObject o => o.Count == 0,
        JsonArray a => a.Count == 0,
        JsonValue v when v.TryGetValue<string>(out var s) => s.Length == 0,
        _ => false,
    };

    /// <summary>원격 변경의 보류 판정. null = 표시. 리뷰 대기 보관 트리거(WorkflowReceivedPipeline)
    /// 의 판정 본체.</summary>
    public static string? HoldReason(WorkflowDefinition? local, WorkflowDefinition incoming)
    {
        // A disabled incoming definition is never held, whatever it contains.
        if (!incoming.IsEnabled) return null;
        // With no local copy, only a definition that has acting nodes is held. A watch-only new
        // definition is shown directly.
        if (local is null) return HasActingNodes(incoming) ? ReasonNewActing : null;
        // Any enable arriving on a locally disabled workflow is held, even when the surface
        // fingerprints would match.
        if (!local.IsEnabled) return ReasonRemoteEnable;
        // 지문 계산 실패 시 **보관(보수)** 으로 — null 을 돌려주면 강제 워크플로우의 무잠금
        // 라이브 갱신까지 열린다(관문 심의 CONDITIONAL 1건). 계산 불가는 표시 유보로 다룬다.
        try
        {
            // Ordinal comparison of canonical JSON strings: two definitions whose surface nodes
            // match in id, type, attachment and non-empty config give the same string, whatever
            // their key or node order.
            return string.Equals(Fingerprint(local), Fingerprint(incoming), StringComparison.Ordinal)
                ? null : ReasonSurface;
        }
        catch (Exception ex)
        {
            // 판정이 발화하는 곳(WorkflowReceiptArbiter)엔 감지기 호출이 없다 → 로그가 유일한 관측면.
            Log.Warning("[WorkflowSurface] 실행 칸 지문 계산 실패 → 끈 채 받기로 판정 id={Id} kind={Kind}",
                incoming.Id.Length > 8 ? incoming.Id[..8] : incoming.Id, ex.GetType().Name);
            // A failed fingerprint is treated the same as a changed surface, so the change is held
            // for review and never applied directly.
            return ReasonSurface;
        }
    }

    /// <summary>보류 사유 표지 원장(타입명, UI 3-way 위임 판독 + 로그 공용)</summary>
    public const string ReasonRemoteEnable = "remoteEnable";
    public const string ReasonSurface = "surface";
    public const string ReasonNewActing = "newActing";
}
