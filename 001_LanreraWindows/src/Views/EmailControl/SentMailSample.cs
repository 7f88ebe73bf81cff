namespace Lanrera.Windows.Views.EmailControl;

/// <summary>보낸편지함에서 가져온 메일 한 통의 표본입니다.</summary>
public sealed record SentMailSample(
    string Id,
    string Subject,
    string Preview,
    System.DateTime Date,
    string FullText,
    int AttachmentCount = 0);
