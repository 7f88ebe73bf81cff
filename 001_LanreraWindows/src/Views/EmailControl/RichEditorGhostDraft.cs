using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.EmailControl.Html;
using System.Text.Json;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// AI 초안을 본문에 흐릿하게 미리 보여 주는 흐름(Windows 전용) 의 스크립트 조립.
/// </summary>
public static class RichEditorGhostDraft
{
    /// <summary>미리 보여 주는 흐릿한 초안을 지움.</summary>
    public const String DismissScript = "if(window.__owl_dismissGhostText){window.__owl_dismissGhostText();}";

    /// <summary>
    /// 커서 자리에 흐릿한 초안을 보이게 하는 스크립트를 만듦. 되면 참.
    ///
    /// 조각은 넘기기 전에 <see cref="HtmlSanitizerUtil.Sanitize"/> 로 닦는다.
    /// 안내 문구들은 <see cref="AppCopy"/> — 「AI 초안 미리보기 / 안내 / 닫기 / 적용하기」.
    /// </summary>
    public static String ShowScript(String? html)
    {
        // JSON serialization turns the sanitized HTML into a quoted JS string literal, so quotes
        // and line breaks can't end the script early.
        var literal = JsonSerializer.Serialize(HtmlSanitizerUtil.Sanitize(html ?? String.Empty));
        var labels = JsonSerializer.Serialize(new
        {
            badge = AppCopy.L("rte.aiDraftPreview"),
            hint = AppCopy.L("rte.ghostHint"),
            dismiss = AppCopy.L("rte.dismiss"),
            accept = AppCopy.L("rte.accept"),
        });
        // This returns false when the editor or helper isn't loaded; otherwise only a strict true
        // from the helper counts as shown.
        return "(function(){if(!window.quill||!window.__owl_showGhostText)return false;" +
               "return window.__owl_showGhostText(" + literal + "," + labels + ")===true;})()";
    }
}
