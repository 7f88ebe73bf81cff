using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>스레드 이력</summary>
public sealed class ThreadHistoryEntry : ObservableObject
{
    public ThreadHistoryEntry(EmailEntity email, bool isLast)
    {
        Email = email;
        IsLast = isLast;
    }

    public EmailEntity Email { get; }

    public bool IsLast { get; }
    public string EmailId => Email.Id;
    /// <summary>
    /// MonthDayPattern comes from the current reading-pane culture, so day/month order follows the
    /// chosen language.
    /// </summary>
    public string DateText => Email.Timestamp?.ToLocalTime()
        .ToString(Loc.Culture.DateTimeFormat.MonthDayPattern, Loc.Culture) ?? string.Empty;
    public string SenderName => Email.Sender ?? string.Empty;
    public bool HasSender => !string.IsNullOrEmpty(Email.Sender);

    /// <summary>요약 한 줄 — 원격 로드 전엔 빈 문자열, `ThreadHistoryCache`에 쌓이면 채워짐.</summary>
    public string HistoryLine => ThreadHistoryCache.Shared.Get(Email.AccountEmail, Email.Id) ?? string.Empty;
    public bool HasHistoryLine => !string.IsNullOrEmpty(HistoryLine);

    /// <summary>요약 줄 아직 없음 — "아직 불러오는 중" 표시용.</summary>
    public bool IsHistoryLineLoading => !HasHistoryLine;

    /// <summary>원격 batch가 캐시를 채운 뒤 호출 — 바인딩이 다시 읽게 속성 변경을 알린다.</summary>
    public void RefreshHistoryLine()
    {
        OnPropertyChanged(nameof(HistoryLine));
        OnPropertyChanged(nameof(HasHistoryLine));
        OnPropertyChanged(nameof(IsHistoryLineLoading));
    }
}
