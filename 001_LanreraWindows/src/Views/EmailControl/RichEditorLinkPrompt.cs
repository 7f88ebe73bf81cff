using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;
using System.Text.Json;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// 링크 단추가 여는 「링크 주소 입력」 창(Windows 전용)과, 고른 글에 링크를 거는 스크립트.
/// </summary>
public static class RichEditorLinkPrompt
{
    /// <summary>입력 칸 폭.</summary>
    public const Double FieldWidth = 300;

    /// <summary>새 링크일 때 깔아 두는 주소.</summary>
    public const String NewLinkPrefill = "https://";

    /// <summary>주소 칸 안내 글.</summary>
    public const String Placeholder = "https://example.com";

    /// <summary>기존 링크 주소 길이 상한 — 넘으면 주소를 건네지 않고 새 링크로 연다.</summary>
    public const Int32 MaxExistingUrlLength = 8192;

    /// <summary>
    /// 「링크 주소」를 한 줄 입력 창으로 받아 돌린다.
    /// </summary>
    /// <param name="existingUrl">고른 글에 이미 링크가 걸려 있으면 그 주소 — 없으면 비움.
    /// 길이가 상한을 넘으면 주소를 건네지 않고 새 링크로 연다.</param>
    /// <returns>
    /// 적용할 주소(다듬어짐, 비어 있지 않음) — 또는 <c>null</c>(닫기·빈 값: 아무 것도 안 함).
    /// null 반환의 분기 경계는 <see cref="Accept"/> 참조.
    /// </returns>
    public static String? AskUrl(String? existingUrl)
    {
        var editing = !String.IsNullOrEmpty(existingUrl);
        if (editing && existingUrl!.Length > MaxExistingUrlLength)
        {
            Log.Warning("[편집기/링크] 기존 링크 주소가 상한을 넘어 버림 — 새 링크로 연다 len={Len} max={Max}",
                        existingUrl.Length, MaxExistingUrlLength);
            existingUrl = null;
            editing = false;
        }
        // 새 링크는 비워 두지 않고 프로토콜 머리(https://)를 깔아 둔다.
        var typed = UserPrompt.AskText(
            AppCopy.L("rte.linkUrl"),
            AppCopy.L("rte.enterLinkUrl"),
            new TextPromptField(editing ? existingUrl! : NewLinkPrefill, Placeholder, FieldWidth, true),
            _ => true,
            String.Empty,
            AppCopy.L("common.apply"),
            AppCopy.L("common.cancel"));

        // The log records a mode and outcome (cancel, empty or apply) and the URL length, not the
        // URL itself.
        var url = Accept(typed);
        Log.Information("[편집기/링크] 링크 입력 창 — mode={Mode} result={Result} len={Len}",
                        editing ? "edit" : "new", url is not null ? "apply" : typed is null ? "cancel" : "empty",
                        url?.Length ?? 0);
        return url;
    }

    /// <summary>
    /// 입력 창이 넘겨준 값을 판단함(순수).
    ///
    /// 닫기(<paramref name="typed"/>가 <c>null</c>)·빈 값·깔려 있던 채로인 값은 모두 <c>null</c>(아무 것도 안 함),
    /// 나머지는 다듬은 값을 돌림.
    /// </summary>
    /// <param name="typed"><see cref="UserPrompt.AskText"/> 가 돌린 값 — 「닫기」가 <c>null</c>.</param>
    /// <returns>적용할 주소(다듬어짐, 비어 있지 않음) — 또는 <c>null</c>.</returns>
    public static String? Accept(String? typed)
    {
        if (typed is null) return null;               // 「닫기」 — 아무 것도 안 함
        // Line breaks are removed, not just trimmed, so a pasted URL becomes one line; for example
        // " a\r\nb " becomes "ab".
        var cleaned = typed.Trim().Replace("\r", String.Empty).Replace("\n", String.Empty);
        if (cleaned.Length == 0 || cleaned == NewLinkPrefill) return null; // 비움·(새 링크의) 깔려 있던 채로
        return cleaned;
    }

    /// <summary>글을 먼저 고르라는 안내.</summary>
    public static void InformSelectTextFirst()
    {
        Log.Information("[편집기/링크] 링크 단추 — 고른 글 없음 → 「텍스트를 먼저 선택」 알림");
        UserPrompt.Inform(AppCopy.L("rte.selectTextFirst"), null, AppCopy.L("common.ok"));
    }

    /// <summary>
    /// 편집기에서 고른 글에 링크를 거는 스크립트를 만듦. 주소는 JSON 으로 건넨다.
    /// </summary>
    public static String ApplyScript(String url) =>
        "window.__owl_applyLink && window.__owl_applyLink(" + JsonSerializer.Serialize(url ?? String.Empty) + ");";
}
