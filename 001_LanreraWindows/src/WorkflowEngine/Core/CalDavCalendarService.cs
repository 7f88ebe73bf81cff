/*
 * Defines calendar error codes for overlaps, past or ambiguous times, and trimmed or discarded
 * events, plus the possible outcomes of parsing a search range.
 */
using System.Net.Http.Headers;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.WorkflowEngine.Core;

public enum CalendarErrorCode
{
    TimeOverlap,
    PastTime,
    ArbitraryTimeChange,
    AmbiguousTime,
    EventDiscarded,
    ExistingTrimmed,
    NewTrimmed,
}

public enum CalendarSearchRangeKind
{
    EmptyPrompt,
    ParseFailed,
    Resolved,
}
