using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.EmailLogic;

namespace Lanrera.Windows.Imap;

/// Owns the thread-resolution priority chain only.
///
/// Priority chain:
///   1. Gmail X-GM-THRID
///   2. Existing DB thread_id
///   3. ThreadBuilder.ComputeThreadId from Message-ID /
///      References / In-Reply-To string inputs
public static class MailHeaderTool
{
    /// <summary>
    /// A single shared instance serves every call, so ComputeThreadId is assumed to keep no
    /// per-call state.
    /// </summary>
    private static readonly ThreadBuilder ThreadFallback = new();

    // When Gmail returns X-GM-THRID = 0, the app falls through to the existing
    // DB thread id and then to hashing Message-ID / References / In-Reply-To.
    //
    // When Gmail returns any non-zero value, it wins unconditionally. When
    // existingThreadId is non-zero, it wins over the fallback hash.
    public static long Resolve(
        long gmailThreadId,
        long existingThreadId,
        string rawMessageId,
        IList<string>? rawReferences,
        string? rawInReplyTo)
    {
        // Zero means "not provided" at every tier, so a real id of zero can never be returned from
        // the first two tiers.
        if (gmailThreadId != 0)
            return gmailThreadId;

        if (existingThreadId != 0)
            return existingThreadId;

        return ComputeFallbackThreadId(rawMessageId, rawReferences, rawInReplyTo);
    }

    // Angle-bracket + whitespace normalize, then hash the inputs.
    public static long ComputeFallbackThreadId(
        string rawMessageId,
        IList<string>? rawReferences,
        string? rawInReplyTo)
    {
        var messageId = NormalizeMessageId(rawMessageId);
        var inReplyTo = NormalizeMessageId(rawInReplyTo);
        List<string>? references = null;
        // Null and empty reference lists both stay null; entries that are blank or only brackets
        // are dropped, so " <a@b> " and "a@b" give the same hash input.
        if (rawReferences is { Count: > 0 })
            references = rawReferences
                .Select(NormalizeMessageId)
                .Where(r => r != null)
                .Select(r => r!)
                .ToList();

        return HashOrZero(messageId, references, inReplyTo);
    }

    public static long HashOrZero(
        string? messageId,
        List<string>? references,
        string? inReplyTo)
    {
        // Zero is the same "no id" value that Resolve checks for, so a message with no usable ids
        // never gets a hash and is never grouped with others by hash.
        if (messageId is null && inReplyTo is null && (references is null || references.Count == 0))
            return 0;

        return ThreadFallback.ComputeThreadId(messageId, references, inReplyTo);
    }

    public static string? NormalizeMessageId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Whitespace is trimmed before and after stripping brackets, so "< a@b >" becomes "a@b".
        // Trim('<','>') removes every leading and trailing bracket, not just one pair.
        var trimmed = raw!.Trim().Trim('<', '>').Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
