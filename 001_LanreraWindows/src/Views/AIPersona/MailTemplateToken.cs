using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.AIPersona;

/// <summary>
/// 하나의 미리 끼우기 치환자(식별명·표시 글·그림 이름).
/// </summary>
public sealed class MailTemplateToken
{
    public MailTemplateToken(String id, String label, String iconKey)
    {
        Id = id;
        Label = label;
        IconKey = iconKey;
    }

    /// <summary>식별명.</summary>
    public String Id { get; }

    /// <summary>화면에 보이는 글.</summary>
    public String Label { get; }

    /// <summary>그림 이름.</summary>
    public String IconKey { get; }

    /// <summary>본문에 남는 문구 — <c>{{식별명}}</c>.</summary>
    public String Token => "{{" + Id + "}}";
}
