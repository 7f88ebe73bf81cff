using System;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// Stands in for an exception whose text may hold personal data. The message is
/// scrubbed, the original exception is kept as the inner exception, and ToString
/// returns the scrubbed text it was given.
/// </summary>
public sealed class ScrubbedException : Exception
{
    private readonly string _text;

    /// <summary>
    /// The base message is scrubbed here from the original message, while ToString returns the
    /// caller's scrubbed text, so both must already be free of personal data.
    /// </summary>
    public ScrubbedException(Exception original, string scrubbedText)
        : base(LogPrivacy.Scrub(original.Message), original)
    {
        _text = scrubbedText;
    }

    public override string ToString() => _text;
}
