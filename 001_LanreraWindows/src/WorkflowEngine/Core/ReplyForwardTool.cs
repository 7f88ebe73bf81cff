namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Reply/forward handling of a composed mail: detects the intent from a prompt and puts the
/// "Re: " / "Fwd: " prefix on a subject, never twice.
/// </summary>
public static class ReplyForwardTool
{
    private static readonly string[] ForwardWords = { "전달", "forward", "fwd", "転送", "转发" };
    private static readonly string[] ReplyWords = { "답장", "회신", "답신", "reply", "respond", "返信", "回复" };
    private static readonly string[] ReplyPrefixes = { "Re:", "RE:", "re:" };
    private static readonly string[] ForwardPrefixes = { "Fwd:", "FWD:", "Fw:", "FW:", "fwd:", "fw:" };

    /// <summary>Forward words are checked first, so "forward this reply" reads as a forward.</summary>
    public static ReplyForwardIntent DetectIntent(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return ReplyForwardIntent.None;
        if (ForwardWords.Any(w => prompt.Contains(w, StringComparison.OrdinalIgnoreCase))) return ReplyForwardIntent.Forward;
        if (ReplyWords.Any(w => prompt.Contains(w, StringComparison.OrdinalIgnoreCase))) return ReplyForwardIntent.Reply;
        return ReplyForwardIntent.None;
    }

    /// <summary>"Re: " in front, unless the subject already starts with a reply prefix.</summary>
    public static string ReplySubject(string? subject) => Prefixed(subject, "Re: ", ReplyPrefixes);

    /// <summary>"Fwd: " in front, unless the subject already starts with a forward prefix.</summary>
    public static string ForwardSubject(string? subject) => Prefixed(subject, "Fwd: ", ForwardPrefixes);

    /// <summary>The reply subject of a quick reply.</summary>
    public static string Apply(string? subject) => ReplySubject(subject);

    public static string ApplyIntentPrefix(string subject, ReplyForwardIntent intent) => intent switch
    {
        ReplyForwardIntent.Reply => ReplySubject(subject),
        ReplyForwardIntent.Forward => ForwardSubject(subject),
        _ => subject,
    };

    private static string Prefixed(string? subject, string prefix, string[] existing)
    {
        var s = (subject ?? string.Empty).Trim();
        return existing.Any(p => s.StartsWith(p, StringComparison.Ordinal)) ? s : prefix + s;
    }
}
