using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.Tour;

/// <summary>
/// 한 투어의 진행 상태 — 단계 목록, 지금 단계, 보임·기다림. 오버레이가 이 상태를 그리고, 화면들은
/// <see cref="OnStepChanged"/>·<see cref="OnDismiss"/> 로 단계에 맞춰 준비한다.
/// 기다림 단계(<see cref="TourStep.WaitKey"/>)는 <see cref="Satisfy"/> 가 불릴 때까지 넘어가지 않는다.
/// </summary>
public sealed partial class TourState : ObservableObject
{
    private IReadOnlyList<TourStep> _steps = Array.Empty<TourStep>();

    public TourState(TourKind? kind = null) => Kind = kind;

    /// <summary>어느 투어인지 — 워크플로우 튜토리얼은 null.</summary>
    public TourKind? Kind { get; }

    public IReadOnlyList<TourStep> Steps => _steps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentStep), nameof(IsFirst), nameof(IsLast), nameof(ProgressText))]
    private int _currentIndex;

    [ObservableProperty] private bool _isVisible;

    /// <summary>지금 단계가 사용자의 행동을 기다리는 중인지.</summary>
    [ObservableProperty] private bool _isWaiting;

    /// <summary>끝까지 보거나 건너뛰었는지 — <see cref="ResetCompletion"/> 이 지운다.</summary>
    [ObservableProperty] private bool _isCompleted;

    /// <summary>움직임 줄이기 — 켜면 오버레이가 단계 전환을 애니메이션 없이 한다.</summary>
    [ObservableProperty] private bool _reduceMotion;

    public TourStep CurrentStep => _steps[Math.Clamp(CurrentIndex, 0, Math.Max(_steps.Count - 1, 0))];
    public bool IsFirst => CurrentIndex <= 0;
    public bool IsLast => CurrentIndex >= _steps.Count - 1;
    public string ProgressText => _steps.Count == 0 ? string.Empty : $"{CurrentIndex + 1}/{_steps.Count}";

    /// <summary>단계에 들어설 때마다(시작 포함).</summary>
    public event Action<TourStep>? OnStepChanged;

    /// <summary>워크스페이스 안의 단계로 처음 들어설 때 — 화면이 워크스페이스를 연다.</summary>
    public event Action? OnNeedsOpenWorkspace;

    /// <summary>투어가 닫힐 때(마침·건너뜀).</summary>
    public event Action? OnDismiss;

    /// <summary>주어진 단계로 처음부터 시작한다. 단계가 없으면 시작하지 않는다.</summary>
    public bool Start(IReadOnlyList<TourStep> steps)
    {
        if (steps.Count == 0) return false;
        _steps = steps;
        OnPropertyChanged(nameof(Steps));
        IsCompleted = false;
        CurrentIndex = 0;
        OnPropertyChanged(nameof(CurrentStep));
        IsVisible = true;
        Enter(previous: null);
        return true;
    }

    public void Next()
    {
        if (!IsVisible) return;
        if (IsLast) { Finish(); return; }
        var previous = CurrentStep;
        CurrentIndex++;
        Enter(previous);
    }

    public void Previous()
    {
        if (!IsVisible || IsFirst) return;
        var previous = CurrentStep;
        CurrentIndex--;
        Enter(previous);
    }

    /// <summary>건너뛰기 — 투어를 닫고 마친 것으로 둔다.</summary>
    public void Skip()
    {
        if (!IsVisible) return;
        Finish();
    }

    /// <summary>기다리던 행동이 이뤄졌다 — 다음 단계로 넘어간다.</summary>
    public void Satisfy()
    {
        if (!IsVisible || !IsWaiting) return;
        IsWaiting = false;
        Next();
    }

    public void ResetCompletion() => IsCompleted = false;

    private void Enter(TourStep? previous)
    {
        var step = CurrentStep;
        IsWaiting = step.WaitKey is not null;
        if (step.IsInWorkspace && previous is not { IsInWorkspace: true })
            OnNeedsOpenWorkspace?.Invoke();
        OnStepChanged?.Invoke(step);
    }

    private void Finish()
    {
        IsWaiting = false;
        IsVisible = false;
        IsCompleted = true;
        OnDismiss?.Invoke();
    }
}
