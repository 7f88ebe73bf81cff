using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Serilog;
using System.Linq;
using System.Reflection;

namespace Lanrera.Avalonia.Views.Common;

/// <summary>
/// 종료 가드 — 앱 종료 경로가 지나는 단일 관문.
/// 시스템 종료 중에는 묻지 않고 놓아 준다. 사용자가 <b>취소</b>하면 종료하지 않는다.
///
/// 첫 질문을 통과하면(<see cref="GeneralSettingsViewModel.QuitWarningShownSetting"/>) 이후 종료는 묻지 않는다.
/// </summary>
internal static class QuitGate
{
    /// <summary>
    /// IsOSShutdown is looked up by reflection with both public and non-public flags. If the
    /// property cannot be found, this field is null and every request is treated as user-initiated.
    /// </summary>
    private static readonly PropertyInfo? OsShutdownProperty =
        typeof(ShutdownRequestedEventArgs).GetProperty(
            "IsOSShutdown",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>사용자가 한 번이라도 종료를 확정했다.</summary>
    public static bool IsQuitConfirmed => _quitConfirmed;

    /// <summary>경고 없이 정상 종료를 요청할 수 있도록 확인 완료 상태를 표시한다.</summary>
    public static void MarkConfirmed() => _quitConfirmed = true;

    /// <summary>
    /// 종료 확인(UI 스레드). 다이얼로그 소유자는 <paramref name="owner"/>.
    /// 확정되면 이후 OS 종료 요청은 묻지 않고 통과시킨다.
    /// </summary>
    public static bool ConfirmQuit(Window? owner)
    {
        // A data wipe in progress overrides every other rule here, including an earlier
        // confirmation. Quitting stays on hold until the wipe finishes.
        if (AppLifecycle.IsDeleteWipeInProgress)
        {
            Log.Information("[quit] delete-wipe hold → 종료 보류(재기동이 곧 닫는다)");
            return false;
        }
        try
        {
            // Outcomes other than QuitConfirmed and CancelClose fall through to the one-time question
            // below. So does a guard failure, because the catch only logs.
            switch (OutboxQuitGuard.Evaluate())
            {
                case OutboxQuitDecision.QuitConfirmed:
                    return Allow("전송 중 메일 경고에서 종료");
                case OutboxQuitDecision.CancelClose:
                    Log.Information("[quit] 취소 — 전송 중 메일 경고");
                    return false;
            }
        }
        catch (Exception ex) { Log.Warning("[quit] 전송 중 메일 가드 실패 — 무시하고 계속 · {Error}", ex.GetType().Name); }

        // 첫 안내: 종료 / 취소(기본)
        if (!GeneralSettingsViewModel.QuitWarningShownSetting)
        {
            // Default index 1 is Cancel, so Enter or dismissing the dialog does not quit. Only
            // picked == 0 counts as a confirmed quit.
            int picked = LanreraChoiceDialog.Show(
                owner,
                AppCopy.L("app.quitConfirm.title"),
                AppCopy.L("app.quitConfirm.message"),
                [new LanreraChoiceOption(AppCopy.L("app.quit"), LanreraChoiceRole.Prominent), new LanreraChoiceOption(AppCopy.L("common.cancel"), LanreraChoiceRole.Cancel)],
                1,
                null,
                out _,
                null,
                true);
            if (picked != 0)
            {
                Log.Information("[quit] 취소 — 종료 확인(설치 후 한 번) · picked={Picked}", picked);
                return false;
            }

            // The flag is saved only after the user confirms. A cancel, or a save failure, means
            // the question is asked again next time.
            MarkQuitWarningShown();
        }
        return Allow("확인 통과");
    }

    /// <summary>OS 종료 요청 판단.</summary>
    public static bool AllowShutdown(ShutdownRequestedEventArgs e)
    {
        // A wipe cancels even OS-initiated shutdowns, and this check runs before _quitConfirmed,
        // so it also wins over a confirmation already given.
        if (AppLifecycle.IsDeleteWipeInProgress)
        {
            e.Cancel = true;
            Log.Information("[quit] delete-wipe hold → OS 종료 요청 취소(os={Os})", IsOsShutdown(e));
            return false;
        }
        // 확정됨 / OS 종료 / 재기동 / 업데이트 설치 / 트레이 메뉴 종료 / 열린 창 없음: 묻지 않고 통과.
        if (_quitConfirmed || IsOsShutdown(e) || AppLifecycle.IsRelaunching || AppLifecycle.IsUpdateInstallRequested
            || Views.Tray.TrayResidencyController.IsTrayQuitRequested || !AnyWindowOpen())
        {
            // Every bypass route also sets the confirmed flag, so any later shutdown request
            // passes without asking.
            _quitConfirmed = true; // 이후는 모두 확정 경로
            return true;
        }

        // The request is cancelled before posting. The actual quit only happens when AskThenQuit
        // calls TryShutdown again, which then passes through this method with _quitConfirmed set.
        e.Cancel = true; // 묻기 전에는 종료하지 않는다
        if (_asking) return false; // 안내가 뜬 동안 연타 시 대화상자 중첩 방지

        _asking = true;
        Log.Information("[quit] OS 종료 요청(⌘Q · Dock › 종료) — 정리 전에 묻는다");
        // Background priority lets the current shutdown event finish before a modal dialog opens.
        Dispatcher.UIThread.Post(AskThenQuit, DispatcherPriority.Background);
        return false;
    }

    private static void AskThenQuit()
    {
        try
        {
            // TryShutdown re-enters AllowShutdown. It gets through because ConfirmQuit already set
            // _quitConfirmed via Allow.
            if (!ConfirmQuit(OwnerWindow())) return;
            // 확정 → 종료를 다시 요청한다(가드는 확정 상태로 통과).
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.TryShutdown(); // ExitCode 0
            else Log.Warning("[quit] 종료 확정 — 그러나 데스크톱 수명 객체가 없어 다시 걸지 못함");
        }
        catch (Exception ex) { Log.Warning("[quit] 종료 확인 처리 실패 · {Error}", ex.GetType().Name); }
        finally { _asking = false; }
    }

    /// <summary>
    /// Both flags are touched only on the UI thread (AllowShutdown and the posted AskThenQuit), and
    /// there is no locking.
    /// </summary>
    private static bool _quitConfirmed, _asking;

    private static bool Allow(string reason)
    {
        // The wipe is checked again here because one can start while the dialog is open. A quit
        // confirmed during a wipe still returns false and leaves the confirmed flag unset.
        if (AppLifecycle.IsDeleteWipeInProgress)
        {
            Log.Information("[quit] delete-wipe hold(확인 뒤) → 종료 보류");
            return false;
        }
        _quitConfirmed = true;
        Log.Information("[quit] 종료 확정 — {Reason}", reason);
        return true;
    }

    private static bool IsOsShutdown(ShutdownRequestedEventArgs e)
    {
        try
        {
            object? v = OsShutdownProperty?.GetValue(e);
            return v is bool b && b;
        }
        catch (Exception ex)
        {
            // 값을 못 읽으면 "사용자 종료"로 보고 묻는다.
            Log.Debug("[quit] IsOSShutdown 읽기 실패 · {Error}", ex.GetType().Name);
            // Failing toward "user quit" means the worst outcome is an unneeded prompt rather than
            // skipping the confirmation.
            return false;
        }
    }

    /// <summary>
    /// With no windows open there is nothing to attach a dialog to, so AllowShutdown lets the quit
    /// go through.
    /// </summary>
    private static bool AnyWindowOpen()
        => Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.Windows.Count > 0;

    private static Window? OwnerWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime) return null;
        Window? main = lifetime.MainWindow;
        // A hidden main window (for example, minimized to the tray) is not used as owner. The
        // first visible window is used instead, or null for an unowned dialog.
        return main is { IsVisible: true } ? main : lifetime.Windows.FirstOrDefault(static w => w.IsVisible);
    }

    /// <summary>첫 안내 플래그 저장.</summary>
    private static void MarkQuitWarningShown()
    {
        try
        {
            if (App.Services?.GetService(typeof(GeneralSettingsViewModel)) is GeneralSettingsViewModel settings)
            {
                settings.QuitWarningShown = true;
            }
            else Log.Warning("[quit] 종료 확인 표시 저장 실패 — 설정 VM 미해석(다음 종료에 다시 묻는다)");
        }
        catch (Exception ex) { Log.Warning("[quit] 종료 확인 표시 저장 실패 · {Error}", ex.GetType().Name); }
    }
}
