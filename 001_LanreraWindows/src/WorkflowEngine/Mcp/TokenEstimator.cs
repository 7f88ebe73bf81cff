namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Heuristic token estimator for conversation history / system-prompt sizing. Deliberately a rough
/// approximation — no real tokenizer dependency for one internal gate (conversation summarization).
/// Length-based with a CJK weighting: Korean/CJK text yields more tokens per character than Latin
/// text, so counting them at the same rate as Latin text makes a Korean-heavy conversation look
/// cheaper than it is.
/// </summary>
public static class TokenEstimator
{
    /// <summary>
    /// Estimates the token count of <paramref name="text"/> by counting non-CJK characters at ~4
    /// chars/token (the common rough rule) and CJK/Hangul characters at ~2 chars/token (they run
    /// denser). Empty/null returns 0.
    /// </summary>
    public static int EstimateTokens(string? text)
    {
        // Null and "" both give 0; whitespace-only text is still counted.
        if (string.IsNullOrEmpty(text))
            return 0;

        int latinOrOther = 0, cjk = 0;
        // The loop counts runes, not chars, so a surrogate pair counts as one character rather
        // than two.
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsCjk(rune.Value))
                cjk++;
            else
                latinOrOther++;
        }

        // Both terms round up, so 5 Latin runes give 2 tokens and 3 CJK runes give 2, for a total
        // of 4. One lone character of either kind gives 1.
        return (latinOrOther + 3) / 4 + (cjk + 1) / 2;
    }

    /// <summary>Sums <see cref="EstimateTokens(string)"/> over each message's "content" string value (ignores non-string/absent content).</summary>
    public static int EstimateTokens(IReadOnlyList<IReadOnlyDictionary<string, object?>> messages)
    {
        // An empty list gives 0. Each message adds at least 4, even when its content is missing.
        int total = 0;
        foreach (var message in messages)
        {
            // The message adds its text estimate only when "content" is a string; other content
            // types add just the fixed overhead.
            if (McpParams.AsString(McpParams.GetValueOrDefault(message, "content")) is { } content)
                total += EstimateTokens(content);
            total += 4; // rough per-message overhead (role etc.)
        }
        return total;
    }

    /// <summary>
    /// Anything outside these ranges is counted at the Latin rate, including Hangul Compatibility
    /// Jamo and fullwidth forms.
    /// </summary>
    private static bool IsCjk(int value) =>
        value is >= 0x4E00 and <= 0x9FFF       // CJK Unified Ideographs
              or >= 0xAC00 and <= 0xD7AF       // Hangul Syllables
              or >= 0x1100 and <= 0x11FF       // Hangul Jamo
              or >= 0xF900 and <= 0xFAFF       // CJK Compatibility Ideographs
              or >= 0x3040 and <= 0x30FF;      // Hiragana/Katakana
}
