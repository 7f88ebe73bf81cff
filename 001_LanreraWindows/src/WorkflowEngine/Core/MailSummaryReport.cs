namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일 요약 노드의 구조화 결과 — 요약문, 본문에서 뽑은 엔티티(메일주소 · 참여자 · 날짜), 일정 후보, 수신자 힌트.
/// JSON 은 snake_case 로 읽고 쓴다.
/// </summary>
public sealed class MailSummaryReport
{
    public string Summary { get; set; } = string.Empty;
    public string? ReceivedDate { get; set; }
    /// <summary>
    /// These three lists stay as raw JsonElement values, so their item shape is not fixed here. The
    /// default is an empty array rather than null when nothing is assigned.
    /// </summary>
    public IReadOnlyList<System.Text.Json.JsonElement> Attachments { get; set; } = Array.Empty<System.Text.Json.JsonElement>();
    public IReadOnlyList<System.Text.Json.JsonElement> ReplyRequests { get; set; } = Array.Empty<System.Text.Json.JsonElement>();
    public IReadOnlyList<System.Text.Json.JsonElement> ActionItems { get; set; } = Array.Empty<System.Text.Json.JsonElement>();
    public ReportEntities Entities { get; set; } = new();
    public IReadOnlyList<Schedule> Schedules { get; set; } = Array.Empty<Schedule>();
    public IReadOnlyList<RecipientHint> RecipientHints { get; set; } = Array.Empty<RecipientHint>();

    public sealed class ReportEntities
    {
        public IReadOnlyList<EmailMention> Emails { get; set; } = Array.Empty<EmailMention>();
        public IReadOnlyList<string> Participants { get; set; } = Array.Empty<string>();
        public IReadOnlyList<DateMention> Dates { get; set; } = Array.Empty<DateMention>();
    }

    public sealed class EmailMention
    {
        public string Email { get; set; } = string.Empty;
    }

    public sealed class DateMention
    {
        /// <summary>
        /// Date defaults to an empty string, never null, unless it is assigned explicitly.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public string? Tag { get; set; }
    }

    /// <summary>일정 후보 — 시각은 ISO 문자열(날짜만일 수 있음).</summary>
    public sealed class Schedule
    {
        public string? Title { get; set; }
        /// <summary>
        /// Start and End may be missing, or may hold only a date with no time part.
        /// </summary>
        public string? Start { get; set; }
        public string? End { get; set; }
        public string? Location { get; set; }
    }

    public sealed class RecipientHint
    {
        public string Email { get; set; } = string.Empty;
    }
}

/// <summary>메일 요약 신호를 읽지 못했을 때 — 원인은 <see cref="Reason"/>.</summary>
public sealed class MailSummaryException : Exception
{
    /// <summary>
    /// Set once by the constructor and read-only after that. Callers branch on Reason rather than
    /// parsing the message.
    /// </summary>
    public MailSummaryErrorReason Reason { get; }

    public MailSummaryException(MailSummaryErrorReason reason, string message) : base(message)
    {
        Reason = reason;
    }
}
