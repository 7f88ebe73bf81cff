using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 설정 화면 안의 메일 마법사 자리 — 계정 목록 자리에 마법사를 띄우고, 마법사가 끝나거나 취소되거나
/// 화면·카테고리를 떠나면 닫고 닫힘 콜백을 한 번 부른다. 화면은 <see cref="Wizard"/> 변화를 보고 바꿔 끼운다.
/// </summary>
public sealed partial class CustomEmailWizardSlot : ObservableObject
{
    /// <summary>목록과 마법사를 바꿔 끼우는 시간(추가 선택창이 닫히는 시간도 같다).</summary>
    public static TimeSpan SwapDuration { get; } = TimeSpan.FromMilliseconds(220);

    /// <summary>지금 띄운 마법사. 없으면 null.</summary>
    [ObservableProperty] private CustomEmailWizardViewModel? _wizard;

    private Action? _onClosed;

    public void Open(CustomEmailWizardViewModel wizard, Action onClosed, string entry)
    {
        // 이미 떠 있던 마법사는 먼저 닫는다 — 그 닫힘 콜백도 한 번은 불린다.
        Close("replaced");
        _onClosed = onClosed;
        wizard.OnFinished = () => Close("finished");
        wizard.OnCancel = () => Close("cancelled");
        Serilog.Log.Information("[Settings] 메일 마법사 열기(화면 안) entry={Entry}", entry);
        Wizard = wizard;
    }

    /// <summary>계정 추가 선택창이 닫히는 것을 기다렸다가 다음 행동을 한다(두 전환이 겹치지 않게).</summary>
    /// <param name="action">선택창이 닫힌 뒤 할 행동.</param>
    /// <param name="clearSearch">선택창의 검색어를 비울지 — 이 선택창에는 검색 칸이 없어 쓰지 않는다.</param>
    public void RunAfterChooserCloses(Action action, bool clearSearch)
    {
        _ = Task.Delay(SwapDuration).ContinueWith(_ => UiThread.Post(action), TaskScheduler.Default);
    }

    /// <summary>계정 카테고리를 떠나면 마법사를 닫는다.</summary>
    public void OnCategoryChanged(SettingsCategory category)
    {
        if (category != SettingsCategory.Account) Close("category_changed");
    }

    /// <summary>설정 화면을 떠나면 마법사를 닫는다.</summary>
    public void OnScreenLeft() => Close("screen_left");

    private void Close(string reason)
    {
        var wizard = Wizard;
        if (wizard is null) return;
        wizard.OnFinished = null;
        wizard.OnCancel = null;
        Wizard = null;
        var onClosed = _onClosed;
        _onClosed = null;
        Serilog.Log.Information("[Settings] 메일 마법사 닫힘(화면 안) reason={Reason}", reason);
        onClosed?.Invoke();
    }
}
