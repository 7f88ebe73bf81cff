namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 워크플로우 id 인자의 별칭/환각 판정.
/// LLM 은 id 대신 한국어 별칭("최근 워크플로우")·영어 별칭("latest")을 보내기도 하지만,
/// 그대로 DB 에 넘기면 실패한다. 슬롯 오버라이드 단계에서 현재 워크플로우 id 로 바꿔 보낸다 (C2-2).
/// `wf_mock*` 같은 합성 prefix 도 실제 id 가 아니므로 "환각" 으로 보고 바꿔 보낸다.
/// 전부 인자 매핑 단계의 순수 판정이라 LLM·저장소 없이 테스트한다.
/// </summary>
public static class WorkflowIdAliasTool
{
    /// <summary>
    /// Case-insensitive, but ShouldReplaceWithCurrent lowercases and trims first anyway, so entries
    /// must be written without surrounding spaces.
    /// </summary>
    private static readonly HashSet<string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "current", "current_workflow", "current workflow",
        "selected", "selected_workflow", "selected workflow",
        "this_workflow", "this workflow",
        "active_workflow", "active workflow",
        "현재", "현재 워크플로우", "선택된 워크플로우",
        "latest", "latest_workflow", "latest workflow",
        "recent", "recent_workflow", "recent workflow",
        "last", "last_workflow", "last workflow",
        "newest",
        "방금", "아까", "최근", "방금 만든 워크플로우", "최근 워크플로우",
    };

    /// <summary>합성(환각) id 로 보는 접두사 — 대소문자 무시.</summary>
    private static readonly string[] HallucinationPrefixes =
    {
        "wf_mock", "wf_test", "wf_example", "wf_sample", "wf_demo", "wf_fake", "wf_temp", "wf_placeholder",
        "mock_", "test_", "example_", "sample_", "fake_",
    };

    /// <summary>
    /// 현재 워크플로우 id 로 치환할 값인가 — 별칭이거나 합성 환각 id 면 true.
    /// 빈 값은 기존대로 true (verb 별 required 가 잡는다).
    /// 치환하기 전에 이 판정을 먼저 본다 — 환각 id 를 그대로 최종 실패시키지 않기 위해.
    /// </summary>
    public static bool ShouldReplaceWithCurrent(string raw)
    {
        var value = raw.Trim().ToLowerInvariant();
        // Whitespace-only input counts as empty and is replaced.
        if (value.Length == 0) return true;
        if (Aliases.Contains(value)) return true;
        // Prefix match, so a real id beginning with, say, "test_" is also treated as made up and
        // replaced.
        return HallucinationPrefixes.Any(pref => value.StartsWith(pref, StringComparison.Ordinal));
    }

    /// <summary>합성(환각) id 접두사 형태인지 — 치환하지 못했을 때 어느 라벨로 끝낼지 가르는 데 쓴다.</summary>
    public static bool IsHallucinationPrefixed(string raw)
    {
        // Same normalization as ShouldReplaceWithCurrent, so an id that passes here also passed
        // the prefix branch there.
        var value = raw.Trim().ToLowerInvariant();
        return HallucinationPrefixes.Any(pref => value.StartsWith(pref, StringComparison.Ordinal));
    }

}
