namespace Lanrera.Windows.Views.AIPersona;

/// <summary>
/// 문구 모음 화면이 여는 창들 — 템플릿 편집, AI 로 템플릿 만들기, 치환 칸 채움. 앱(화면 쪽)이 구현해
/// <see cref="AIPersonaViewModel.Dialogs"/> 에 건넨다. 각 메서드는 취소하면 null 을 돌린다.
/// </summary>
public interface IPersonaDialogs
{
    /// <summary>템플릿 편집 창 — 저장한 템플릿, 취소면 null.</summary>
    ReplyTemplate? EditTemplate(ReplyTemplate draft);

    /// <summary>보낸 메일로 AI 템플릿 만들기 창 — 만든 템플릿, 취소면 null.</summary>
    ReplyTemplate? BuildWithAi(string accountEmail,
        Func<Task<List<SentMailSample>>> sentMailProvider,
        Func<List<string>, string, Task<string>> aiTemplateGenerator);

    /// <summary>치환 칸 채움 창 — 칸을 채운 본문, 취소면 null.</summary>
    string? FillPlaceholders(string body, List<string> placeholders);
}
