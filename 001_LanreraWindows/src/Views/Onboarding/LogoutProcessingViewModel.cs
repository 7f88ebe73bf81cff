using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>안심 안내 카드 한 장.</summary>
/// <param name="Symbol">심볼 이름(lock.shield.fill 등).</param>
/// <param name="FallbackIcon">폴백 아이콘 이름.</param>
/// <param name="FallbackFilled">채움형 폴백.</param>
public sealed record LogoutInfoCard(string? Symbol, string FallbackIcon, bool FallbackFilled, string Title, string Description);

/// <summary>
/// 로그아웃 중 화면. 네 단계 라벨을 시간에 걸쳐 넘기는 가벼운 연출을 보이고,
/// 정리가 끝나면 마지막 단계·100%로 닫는다.
/// </summary>
public sealed partial class LogoutProcessingViewModel : ObservableObject
{
    internal const int StepCount = 4;
    internal static readonly TimeSpan StepDuration = TimeSpan.FromSeconds(0.8);

    private readonly Func<TimeSpan, Task> _delay;
    private bool _started;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepText))]
    private int _currentStep;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLeftoverNote))]
    private string? _leftoverNote;

    public LogoutProcessingViewModel() : this(duration => Task.Delay(duration))
    {
    }

    /// <summary>안심 안내 카드(보안·데이터 삭제·초기화).</summary>
    public IReadOnlyList<LogoutInfoCard> Cards { get; } = new[]
    {
        new LogoutInfoCard("lock.shield.fill", "LanreraIcon.LockShield", true,
            AppCopy.L("logout.security"), AppCopy.L("logout.securityDesc")),
        new LogoutInfoCard("trash.fill", "LanreraIcon.Trash", true,
            AppCopy.L("logout.dataRemoval"), AppCopy.L("logout.dataRemovalDesc")),
        new LogoutInfoCard("arrow.clockwise", "LanreraIcon.Refresh", false,
            AppCopy.L("logout.resetTitle"), AppCopy.L("logout.resetDesc")),
    };

    internal LogoutProcessingViewModel(Func<TimeSpan, Task> delay) => _delay = delay;

    public string Title => AppCopy.L("logout.title");
    public string Subtitle => AppCopy.L("logout.subtitle");

    public bool HasLeftoverNote => !string.IsNullOrEmpty(LeftoverNote);

    /// <summary>
    /// Rebuilt on each read, so labels follow the current language.
    /// </summary>
    private static string[] Steps =>
    [
        AppCopy.L("logout.step1"),
        AppCopy.L("logout.step2"),
        AppCopy.L("logout.step3"),
        AppCopy.L("logout.step4")
    ];

    public bool IsFinished { get; private set; }

    /// <summary>
    /// Clamped so an out-of-range step still shows the first or last label rather than throwing.
    /// </summary>
    public string StepText => Steps[Math.Clamp(CurrentStep, 0, Steps.Length - 1)];

    public override string ToString() => Title;

    /// <summary>단계 연출을 시작한다 — 첫 단계를 즉시 보이고 나머지를 시간에 걸쳐 넘긴다(멱등).</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        // Not awaited; faults are caught inside, so none escape to the caller.
        RunStepsAsync();
    }

    /// <summary>
    /// 단계 표시는 <see cref="StepDuration"/> 간격으로 넘기고, Complete가 먼저 오면 거기서 멈춘다.
    /// </summary>
    private async Task RunStepsAsync()
    {
        try
        {
            for (var step = 0; step < StepCount; step++)
            {
                // The first step shows without delay; three waits of 0.8 seconds bring the fourth
                // step at about 2.4 seconds.
                if (step > 0) await _delay(StepDuration).ConfigureAwait(false);
                // Checked both before posting and inside the posted action, because Complete can
                // land between the delay ending and the UI update and must not be rolled back.
                if (IsFinished) return;
                var captured = step;
                UiThread.RunOrPost(() =>
                {
                    if (IsFinished) return;
                    CurrentStep = captured;
                    // Step index 0 to 3 maps to progress 0.25, 0.5, 0.75 and 1.0.
                    Progress = (captured + 1d) / StepCount;
                });
            }
        }
        catch (Exception ex)
        {
            // 연출 예외는 기록만 한다 — 진행 표시가 멈춰도 정리 작업은 계속된다.
            Log.Debug("[삭제 진행] 단계 진행 중단 code={Code}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// 삭제가 끝났다 — 마지막 단계·100%로 닫는다.
    /// <paramref name="leftoverItems"/>가 있으면 "잔여 n건" 줄을 보인다. <paramref name="retryLost"/>면
    /// 다시 시도 안내 문구를 쓴다.
    /// </summary>
    public void Complete(int leftoverItems = 0, bool retryLost = false)
    {
        if (IsFinished) return;
        IsFinished = true;
        // Index 3 is the last of the four steps, matching StepCount minus one.
        CurrentStep = 3;
        Progress = 1d;
        // Zero or negative counts show no note, leaving HasLeftoverNote false.
        if (leftoverItems > 0)
            LeftoverNote = AppCopy.L(retryLost ? "logout.leftoverNoRetry" : "logout.leftover", leftoverItems);
        Log.Information("[삭제 진행] 정리 완료 — 마지막 단계 · 100%(재기동은 엔진이 곧) leftover={Leftover}", leftoverItems);
    }
}
