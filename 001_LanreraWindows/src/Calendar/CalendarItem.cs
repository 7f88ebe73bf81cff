using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 外部カレンダー参加者のエントリ
/// </summary>
public sealed class RemindAttendee
{
    /// <summary>
    /// 参加者のメールアドレス
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// 参加者の表示名
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 参加者の応答ステータス
    /// </summary>
    public string? ResponseStatus { get; set; }

    /// <summary>
    /// オプション参加者かどうか
    /// </summary>
    [JsonPropertyName("isOptional")]
    public bool? IsOptional { get; set; }

    /// <summary>
    /// コメント
    /// </summary>
    public string? Comment { get; set; }
}

/// <summary>
/// 主催者/作成者の参加者情報
/// </summary>
public sealed class RemindParticipant
{
    /// <summary>
    /// メールアドレス
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// 表示名
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 本人かどうか
    /// </summary>
    [JsonPropertyName("isSelf")]
    public bool? IsSelf { get; set; }
}

/// <summary>
/// リマインダーの個別設定
/// </summary>
public sealed class RemindReminderOverride
{
    /// <summary>
    /// 通知方法 (popup / email)
    /// </summary>
    public string? Method { get; set; }

    /// <summary>
    /// 開始何分前か
    /// </summary>
    public int? Minutes { get; set; }
}

/// <summary>
/// リマインダー設定
/// </summary>
public sealed class RemindReminderSettings
{
    /// <summary>
    /// カレンダーのデフォルト通知を使うか
    /// </summary>
    public bool UseDefault { get; set; } = true;

    /// <summary>
    /// 個別リマインダー設定の一覧
    /// </summary>
    public List<RemindReminderOverride> Overrides { get; set; } = new();
}

/// <summary>
/// 会議室・ビデオ会議エントリ
/// </summary>
public sealed class RemindConferenceEntry
{
    /// <summary>
    /// エントリタイプ (video / phone / more)
    /// </summary>
    public string? EntryPointType { get; set; }

    /// <summary>
    /// URI
    /// </summary>
    public string? Uri { get; set; }

    /// <summary>
    /// 表示ラベル
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// These codes are copied one-to-one from the conference entry point so that dial-in details
    /// survive the conversion.
    /// </summary>
    public string? Pin { get; set; }
    public string? AccessCode { get; set; }
    public string? MeetingCode { get; set; }
    public string? Passcode { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// 会議室/ビデオ会議情報（Google Meet など）
/// </summary>
public sealed class RemindConferenceData
{
    public string? ConferenceId { get; set; }
    public string? Signature { get; set; }
    public string? Notes { get; set; }
    public List<RemindConferenceEntry>? EntryPoints { get; set; }
    /// <summary>
    /// This is flattened from the conference solution key type, so the nested key object is not
    /// kept.
    /// </summary>
    public string? SolutionType { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// 添付ファイル
/// </summary>
public sealed class RemindAttachment
{
    public string? FileId { get; set; }
    public string? FileUrl { get; set; }
    public string? MimeType { get; set; }
    public string? IconLink { get; set; }
    public string? Title { get; set; }
}

/// <summary>
/// 元イベントのソース情報
/// </summary>
public sealed class RemindSource
{
    public string? Title { get; set; }
    public string? Url { get; set; }
}

/// <summary>
/// 拡張プロパティ
/// </summary>
public sealed class RemindExtendedProperties
{
    public Dictionary<string, string>? Shared { get; set; }

    /// <summary>
    /// "private" is reserved in C#, so the property is renamed and the JSON key is pinned.
    /// </summary>
    [JsonPropertyName("private")]
    public Dictionary<string, string>? PrivateItems { get; set; }
}

/// <summary>
/// リマインドアイテム（カレンダーのイベントを共通モデル化したもの）
/// </summary>
public sealed class RemindItem : IEquatable<RemindItem>
{
    /// <summary>
    /// 共通モデルの主キー
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 関連するメールの ID
    /// </summary>
    public string EmailId { get; set; } = "";

    /// <summary>
    /// アイテムの開始日時
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// 終了日時（未確定な場合は null のまま保持し、派生値は ResolvedEndDate で別途合成する）
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// 終日イベントならtrue
    /// </summary>
    public bool IsAllDay { get; set; }

    /// <summary>
    /// メモ
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// カレンダー提供元
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// カレンダー提供元のカレンダー ID
    /// </summary>
    public string? CalendarId { get; set; }

    /// <summary>
    /// カレンダー提供元のイベント ID
    /// </summary>
    public string? ExternalEventId { get; set; }

    /// <summary>
    /// イベントのタイトル
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// イベントのタイムゾーン ID
    /// </summary>
    public string? TimeZoneIdentifier { get; set; }

    /// <summary>
    /// 場所または会議 URL
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// 作成日時
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 最終更新日時
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Google カラー ID
    /// </summary>
    public string? ColorId { get; set; }

    /// <summary>
    /// イベントのステータス
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Google Calendar のウェブ URL
    /// </summary>
    public string? HtmlLink { get; set; }

    /// <summary>
    /// Google Meet / Hangouts のリンク
    /// </summary>
    public string? HangoutLink { get; set; }

    /// <summary>
    /// RRULE / EXDATE など
    /// </summary>
    public List<string>? Recurrence { get; set; }

    /// <summary>
    /// 繰り返しグループのイベント ID
    /// </summary>
    public string? RecurringEventId { get; set; }

    /// <summary>
    /// 元のイベント開始日時
    /// </summary>
    public DateTime? OriginalStartDate { get; set; }

    /// <summary>
    /// 元のイベントのタイムゾーン ID
    /// </summary>
    public string? OriginalStartTimeZone { get; set; }

    /// <summary>
    /// 外部カレンダー参加者
    /// </summary>
    public List<RemindAttendee>? Attendees { get; set; }

    /// <summary>
    /// 主催者
    /// </summary>
    public RemindParticipant? Organizer { get; set; }

    /// <summary>
    /// イベント作成者
    /// </summary>
    public RemindParticipant? Creator { get; set; }

    /// <summary>
    /// 外部カレンダーイベントのリマインダー設定
    /// </summary>
    public RemindReminderSettings? Reminders { get; set; }

    /// <summary>
    /// 忙しさ
    /// </summary>
    public string? Transparency { get; set; }

    /// <summary>
    /// 公開範囲
    /// </summary>
    public string? Visibility { get; set; }

    /// <summary>
    /// ゲストによる編集を許可
    /// </summary>
    public bool? GuestsCanModify { get; set; }

    /// <summary>
    /// エンティティタグ
    /// </summary>
    public string? Etag { get; set; }

    /// <summary>
    /// iCalendar の SEQUENCE 相当
    /// </summary>
    public int? Sequence { get; set; }

    /// <summary>
    /// 会議室/ビデオ会議情報
    /// </summary>
    public RemindConferenceData? ConferenceData { get; set; }

    /// <summary>
    /// 元イベントのソース情報
    /// </summary>
    public RemindSource? Source { get; set; }

    /// <summary>
    /// イベントの添付ファイル
    /// </summary>
    public List<RemindAttachment>? Attachments { get; set; }

    /// <summary>
    /// 拡張プロパティ
    /// </summary>
    public RemindExtendedProperties? ExtendedProperties { get; set; }

    /// <summary>
    /// 終了日時（EndDate 未設定時は終日なら +1 日、それ以外は +1 時間で補完する）
    /// </summary>
    [JsonIgnore]
    public DateTime ResolvedEndDate => EndDate
        ?? (IsAllDay ? Date.AddDays(1) : Date.AddHours(1));

    /// <summary>
    /// タイムゾーン ID を TimeZoneInfo に解決する
    /// </summary>
    [JsonIgnore]
    public TimeZoneInfo? ResolvedTimeZone =>
        string.IsNullOrEmpty(TimeZoneIdentifier) ? null : TryFindTimeZone(TimeZoneIdentifier);

    /// <summary>
    /// 同値比較（Id / Date / EndDate / IsAllDay / Title / CalendarId / UpdatedAt の一致）
    /// </summary>
    public bool Equals(RemindItem? other)
    {
        // Equality covers only identity, timing, title, calendar and UpdatedAt. Two copies that
        // differ only in attendees, notes or links compare equal. Because UpdatedAt is included, a
        // refreshed copy of the same event compares unequal. Also, since Id defaults to a new GUID
        // per instance, two items built separately without setting Id never match.
        if (other is null) return false;
        return Id == other.Id &&
               Date == other.Date &&
               EndDate == other.EndDate &&
               IsAllDay == other.IsAllDay &&
               Title == other.Title &&
               CalendarId == other.CalendarId &&
               UpdatedAt == other.UpdatedAt;
    }

    public override bool Equals(object? obj) => Equals(obj as RemindItem);

    /// <summary>
    /// This must use exactly the same fields as Equals. Adding a field to one without the other
    /// breaks hash-based collections.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Date, EndDate, IsAllDay, Title, CalendarId, UpdatedAt);

    /// <summary>
    /// This backs ResolvedTimeZone, which is recomputed on every read. An unknown or malformed id
    /// yields null instead of throwing, so callers must fall back to another zone.
    /// </summary>
    private static TimeZoneInfo? TryFindTimeZone(string id)
    {
        // Every exception is swallowed, whether the zone is not found, the data is invalid or
        // access is denied, and each one becomes null.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch { return null; }
    }
}
