namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 자동화 종착 도구 결정(C2-1): 사용자가 "보낼지·저장할지" 중 저장을 원문에 못박아 뒀는지 가린다.
/// 보내기 패턴은 두지 않는다.
/// 판정은 순수 함수라 도구 호출 없이 유닛테스트로 묶는다.
/// </summary>
public static class DraftSaveIntentTool
{
    /// <summary>저장/드래프트 패턴 (Korean / English) — 하나라도 발견되면 저장 의도로 간주</summary>
    private static readonly string[] DraftSaveKeywords =
    {
        "임시보관함에 저장", "임시보관함 저장", "드래프트로 저장", "드래프트 보관", "초안으로 저장",
        "초안만 저장", "초안 저장", "저장만 해", "저장만 해줘",
        "save as draft", "save as a draft", "save draft", "keep as draft", "store as draft",
    };

    /// <summary>원문에 저장/드래프트 의도 패턴이 있는가 (대소문자 무시)</summary>
    public static bool ContainsDraftSaveIntent(string text)
    {
        // Lowercasing affects only the English patterns; matching is a plain substring test, so
        // "don't save as draft" also matches.
        var lowered = text.ToLowerInvariant();
        return DraftSaveKeywords.Any(k => lowered.Contains(k, StringComparison.Ordinal));
    }
}
