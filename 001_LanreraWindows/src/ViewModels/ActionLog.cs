using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 동작 로그에 남길 식별자·메일·이름·텍스트·파일·계정 값을 가명 또는 마스킹 형태로 바꾸는 포맷터.
/// 각 함수는 실패해도 예외 대신 "?" 를, 값이 없으면 "-" 를 돌려준다.
/// </summary>
public static class ActionLog
{
    /// <summary>
    /// 식별자 — GUID 는 앞 8자리, 이메일이 섞이면 마스킹하고, 40자를 넘으면 줄임표로 자른다.</summary>
    public static string Id(string? id)
    {
        try
        {
            // Blank ids log as "-"; any exception inside logs as "?" and is never rethrown.
            if (string.IsNullOrWhiteSpace(id)) return "-";
            string trimmed = id.Trim();
            // A GUID, with or without hyphens, becomes its first 8 hex digits.
            if (Guid.TryParse(trimmed, out var g)) return Id(g);
            if (trimmed.IndexOf('@') >= 0) trimmed = LogPrivacy.MaskEmails(trimmed);
            var clipped = TextClip.Prefix(trimmed, 40);
            // The ellipsis is added only when clipping actually shortened the value.
            return clipped.Length < trimmed.Length ? clipped + "…" : trimmed;
        }
        catch { return "?"; }
    }

    /// <summary>GUID 의 앞 8자리(하이픈 없음).</summary>
    public static string Id(Guid id) => id.ToString("N").Substring(0, 8);

    /// <summary>식별자 목록 — 앞 3개와 나머지 개수, 전체 개수.</summary>
    public static string Ids(IEnumerable<string>? ids)
    {
        try
        {
            if (ids == null) return "-";
            var list = ids.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            if (list.Count == 0) return "-";
            // A single id is returned bare, with no count.
            if (list.Count == 1) return Id(list[0]);
            var head = string.Join(",", list.Take(3).Select(Id));
            // With five ids the result is "a,b,c(+2) n=5"; with two it is "a,b n=2".
            return list.Count > 3 ? $"{head}(+{list.Count - 3}) n={list.Count}" : $"{head} n={list.Count}";
        }
        catch { return "?"; }
    }

    /// <summary>메일 식별자의 로그용 태그.</summary>
    public static string Mail(string? mailId)
    {
        try { return string.IsNullOrWhiteSpace(mailId) ? "-" : LogPrivacy.MailTag(mailId); }
        catch { return "?"; }
    }

    /// <summary>메일 식별자 목록 — <see cref="Ids"/> 와 같은 형식.</summary>
    public static string Mails(IEnumerable<string>? mailIds)
    {
        try
        {
            if (mailIds == null) return "-";
            var list = mailIds.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            if (list.Count == 0) return "-";
            if (list.Count == 1) return Mail(list[0]);
            var head = string.Join(",", list.Take(3).Select(Mail));
            return list.Count > 3 ? $"{head}(+{list.Count - 3}) n={list.Count}" : $"{head} n={list.Count}";
        }
        catch { return "?"; }
    }

    /// <summary>이름 — 가명과 값의 모양.</summary>
    public static string Name(string? name)
    {
        try
        {
            // Null and empty map to "-(0자)", but whitespace-only names still get a pseudonym.
            return string.IsNullOrEmpty(name) ? "-(0자)" : LogPrivacy.Pseudonym(name!) + "(" + LogPrivacy.Shape(name!) + ")";
        }
        catch { return "?"; }
    }

    /// <summary>이메일 계정 — 마스킹한 값.</summary>
    public static string Account(string? email)
    {
        try { return string.IsNullOrWhiteSpace(email) ? "-" : LogPrivacy.MaskEmails(email!.Trim()); }
        catch { return "?"; }
    }

    /// <summary>
    /// 자유 텍스트 — 내용 대신 모양만 남긴다.
    /// </summary>
    public static string Text(string? text)
    {
        try { return LogPrivacy.ShapeTagged(text); }
        catch { return "?"; }
    }

    /// <summary>파일 경로 — 가명에 확장자(9자 이하일 때만)를 붙인다.</summary>
    public static string File(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return "-";
            var t = path.Trim();
            var ext = System.IO.Path.GetExtension(t).ToLowerInvariant();
            // Extensions longer than 9 characters, counting the dot, are dropped so the pseudonym
            // stands alone.
            if (ext.Length > 9) ext = string.Empty;
            return LogPrivacy.Pseudonym(t) + ext;
        }
        catch { return "?"; }
    }

    /// <summary>예외 — 형식 이름만.</summary>
    public static string Code(Exception? ex) => ex is null ? "-" : ex.GetType().Name;
}
