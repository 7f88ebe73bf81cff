using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>이력 재동기화의 결정 — 줄을 통째로 갈아엎지 않고 바뀐 것만 짚는다.</summary>
/// <param name="KeepCount">서로 같은 접두부 줄 수(그 줄들은 손대지 않는다).</param>
/// <param name="Updates">접두부 안에서 내용만 바뀐 줄 — 인덱스와 새 값.</param>
/// <param name="Appends">접두부 밖, 새로 덧붙일 줄들(원본의 새 인스턴스).</param>
public sealed record ChatRowPlan(int KeepCount,
    IReadOnlyList<KeyValuePair<int, ChatMessageRow>> Updates,
    IReadOnlyList<ChatMessageRow> Appends);

public static class ChatRowDiff
{
    /// <summary>현재 줄(<paramref name="shown"/>)을 새 목록(<paramref name="next"/>)에 맞추는 계획을 만든다(순수).
    /// 같은 Id의 접두부는 내용(도구 카드·참고·진단·질문 결과)이 같으면 현재 줄을 그대로 두고 — 이력 재동기화가
    /// 머리 수리·상태 갱신 때마다 이력 줄 전원을 새 인스턴스로 갈아끼우는 문제(빈 타일·치환 줄 레이아웃 붕괴)를
    /// 막는다 — 내용이 바뀐 줄만 갈아끼우고(그때는 실제로 채워지는 줄), 이후는 덧붙임이다. 프레젠터가 그대로 적용한다.</summary>
    public static ChatRowPlan Of(IReadOnlyList<ChatMessageRow> shown, IReadOnlyList<ChatMessageRow> next)
    {
        var keep = 0;
        var updates = new List<KeyValuePair<int, ChatMessageRow>>();
        // The prefix stops at the first Id mismatch, so a reordered or inserted row ends the
        // prefix and every row after it becomes an append, even if its Id appears later in the
        // shown list.
        while (keep < shown.Count && keep < next.Count && shown[keep].Id == next[keep].Id)
        {
            // 안정화한 줄이 현재 줄과 값이 같으면 갈아끼우지 않는다 — 다를 때만 갱신 목록에 넣는다.
            var stabilized = Stabilized(shown[keep], next[keep]);
            // Record equality compares list fields by reference, so this only holds when
            // Stabilized reused every list from the shown row and the scalar fields also match.
            if (stabilized != shown[keep]) updates.Add(new KeyValuePair<int, ChatMessageRow>(keep, stabilized));
            keep++;
        }
        // Capacity is never negative because the loop keeps keep at or below next.Count; when next
        // is shorter than shown, the extra shown rows are neither kept nor listed here.
        var appends = new List<ChatMessageRow>(next.Count - keep);
        for (var i = keep; i < next.Count; i++) appends.Add(next[i]);
        return new ChatRowPlan(keep, updates, appends);
    }

    /// <summary>새 줄(<paramref name="next"/>)을 현재 줄(<paramref name="old"/>)과 내용이 같은 부분의 안정 참조로 고쳐 만든다 —
    /// 도구 카드/참고/진단/질문 결과는 내용이 같으면 현재 것을 그대로 쓴다(줄의 참조가 유지돼 컨테이너 재사용도 살아남는다).
    /// 내용이 바뀌었으면 새 것을 쓴다.</summary>
    private static ChatMessageRow Stabilized(ChatMessageRow old, ChatMessageRow next)
    {
        // A field keeps the old reference only when its content matches, so an unchanged row
        // becomes equal to the shown row and produces no update.
        var stable = next with
        {
            ToolCards = old.ToolCards.SequenceEqual(next.ToolCards) ? old.ToolCards : next.ToolCards,
            ConversationRefs = SameRefs(old.ConversationRefs, next.ConversationRefs) ? old.ConversationRefs : next.ConversationRefs,
            Diagnosis = SameDiagnosis(old.Diagnosis, next.Diagnosis) ? old.Diagnosis : next.Diagnosis,
            AskUserResult = SameAskResult(old.AskUserResult, next.AskUserResult) ? old.AskUserResult : next.AskUserResult,
        };
        return stable;
    }

    /// <summary>
    /// Titles, dates and snippet sequences are compared one by one, because the refs list would
    /// otherwise compare by reference.
    /// </summary>
    private static bool SameRefs(IReadOnlyList<ChatConversationRefRow> a, IReadOnlyList<ChatConversationRefRow> b)
        => a.Count == b.Count && a.Zip(b).All(p => p.First.Title == p.Second.Title
            && p.First.LocalDate == p.Second.LocalDate && p.First.Snippets.SequenceEqual(p.Second.Snippets));

    /// <summary>
    /// Steps is copied from b into a before the record comparison, so the comparison ignores the
    /// list reference, and the list contents are then checked separately.
    /// </summary>
    private static bool SameDiagnosis(ChatDiagnosisRow? a, ChatDiagnosisRow? b)
        => a is null || b is null ? a is null && b is null
            : a with { Steps = b.Steps } == b && a.Steps.SequenceEqual(b.Steps);

    private static bool SameAskResult(ChatAskResultRow? a, ChatAskResultRow? b)
        => a is null || b is null ? a is null && b is null
            : a with { Choices = b.Choices } == b && a.Choices.SequenceEqual(b.Choices);
}
