using System;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanrera.Avalonia.Samples;
using Lanrera.Avalonia.Views.Calendar;
using Lanrera.Avalonia.Views.Crew;
using Lanrera.Avalonia.Views.Insights;
using Lanrera.Avalonia.Views.Plan;
using Lanrera.Avalonia.Views.PriorityStack;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Plan;
using Lanrera.Windows.Views.PriorityStack;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Gallery;

/// <summary>
/// 패널 갤러리 — 이식한 화면 각각이 제 모습으로 도는지 한 창에서 본다.
///
/// 좌측 목록에서 누르면 우측 캔버스에 그 화면이 뜬다. 각 항목은 VM 을 표본으로 채우거나
/// DI 호스트의 실제 VM 을 받아 온다 — 호스트가 없으면 안내 화면을 낸다.
/// </summary>
public sealed partial class PanelGalleryViewModel : ObservableObject
{
    /// <summary>
    /// Entries are listed in insertion order; Panels[0] must exist by the time the constructor
    /// selects it.
    /// </summary>
    public ObservableCollection<PanelEntry> Panels { get; } = new();

    [ObservableProperty] private PanelEntry? _selected;

    /// <summary>선택된 화면의 캔버스.</summary>
    [ObservableProperty] private Control? _current;

    public PanelGalleryViewModel()
    {
        Panels.Add(new PanelEntry("긴급 스택 (PriorityStack)",
            "상대시간 사다리 · 긴 제목 말줄임 · 빈 요약 · 아바타 색 분기를 표본에 섞어 뒀다",
            BuildPriorityStack));
        Panels.Add(new PanelEntry("요금제 (Plan)",
            "DataTrigger 3종을 VM 판정으로 옮긴 화면 - 등급 아이콘 · 선택 테두리 · 월/연 강조",
            BuildPlan));
        Panels.Add(new PanelEntry("크루 (Crew)",
            "DataTrigger 8곳을 Classes 셀렉터로 옮긴 화면 · 사이드바 항목이 별도 UserControl 에서 DataTemplate 으로 접혔다",
            BuildCrew));
        Panels.Add(new PanelEntry("설정 (Settings)",
            "DataTrigger 23 + MultiDataTrigger 2 를 Classes/IsVisible 로 옮긴 화면 · PasswordBox 가 아발론에 없어 TextBox+PasswordChar 로 대체(보안 의미는 안 넘어옴)",
            BuildSettings));
        Panels.Add(new PanelEntry("인사이트 (Insights)",
            "차트 5종을 Render(DrawingContext) 로 직접 그린다 · 원본에서 조용히 투명이던 색 7곳을 이식 중에 찾아 고쳤다",
            BuildInsights));
        Panels.Add(new PanelEntry("캘린더 (Calendar)",
            "월/주/일 격자를 커스텀 Panel 로 배치 · 색 16건 전부 ArgbBrushConv 경유",
            BuildCalendar));
        Panels.Add(new PanelEntry("로그인 (GoogleLogin) — 온보딩 0",
            "배경 호흡 6s · 광원 표류 18/22s · 버튼 hover 확대+그림자 · 대기 스피너 · 실패 카드. 검사 모드라 버튼을 눌러도 브라우저가 열리지 않는다(대기 UI 만 1.2초).",
            BuildGoogleLogin));
        Panels.Add(new PanelEntry("기기 확인 (DeviceCheck) — 온보딩 1",
            "진입 슬라이드업 · 리플 2겹 · 진행 링 · 3단계 팝(BackEase 0.5) · 문구 2단 연출 · 성공 링/체크 draw-on · 광원 색 전환. 약 4.3초 뒤 성공까지 자동으로 간다.",
            BuildDeviceCheck));
        Panels.Add(new PanelEntry("최초 동기화 (InitialSync) — 온보딩 4",
            "좌측 설명 + 우측 카드 · 부정형 진행바(-84→220, 1.7s) · 2초 뒤 성공 연출. 검사 모드라 실제 동기화 상태를 읽지도 쓰지도 않는다.",
            BuildInitialSync));

        // Setting Selected fires OnSelectedChanged, so the first entry is built during
        // construction; an exception in its builder is caught there rather than failing the
        // constructor.
        Selected = Panels[0];
    }

    /// <summary>
    /// DI 에서 VM 한 개를 표본 생성 대신 받아 온다.
    /// 호스트·등록이 없으면 null — 안내 화면으로 내린다.
    /// </summary>
    private static T? FromHost<T>() where T : class
    {
        try
        {
            // Yields null both when App.Services is null and when T has no registration, so
            // callers need only one null check for "no host".
            return App.Services?.GetService(typeof(T)) as T;
        }
        catch (Exception e)   // 해석 실패는 "호스트가 비었다"와 같은 결로 — 안내로 내린다
        {
            Serilog.Log.Warning(e, "[Gallery] DI 해석 실패 — {Type}", typeof(T).Name);
            return null;
        }
    }

    /// <summary>호스트가 비어 못 올리는 패널의 안내 화면 — "왜 없는지"가 갤러리 안에서 보이게.</summary>
    private static Control NeedsHost(string what) => new TextBlock
    {
        Margin        = new global::Avalonia.Thickness(24),
        TextWrapping  = global::Avalonia.Media.TextWrapping.Wrap,
        Text = $"{what} 은 DI 호스트가 있어야 뜬다.\n\n" +
               "이 화면의 VM 은 의존이 깊어(UserManager → IUserRepository → …) 표본을 손으로 엮을 수 없다. " +
               "호스트가 서면 자동으로 여기 뜬다.\n\n" +
               "지금 호스트가 없는 이유는 조립 루트(App.axaml.cs)의 구동 로그를 볼 것."
    };

    private static Control BuildPriorityStack()
    {
        var vm = NewPriorityStackViewModel();
        if (vm is null) return NeedsHost("긴급 스택");
        // The host view model may already hold live rows, so the stack is emptied before the
        // sample rows go in; otherwise both sets would be mixed.
        vm.Stack.Clear();
        foreach (var row in PanelSamples.PriorityStackRows()) vm.Stack.Add(row);
        return new PriorityStackView { DataContext = vm };
    }

    /// <summary>
    /// Unlike the other host-backed panels, Crew never shows the notice: with no host it falls back
    /// to a parameterless CrewViewModel.
    /// </summary>
    private static Control BuildCrew() =>
        new CrewView { DataContext = FromHost<CrewViewModel>() ?? new CrewViewModel() };

    private static Control BuildSettings()
    {
        // 설정은 의존이 깊다(UserManager → IUserRepository → …) — 손으로 엮는 대신 호스트 것을 쓴다.
        var vm = FromHost<SettingsViewModel>();
        return vm is null ? NeedsHost("설정") : new SettingsView { DataContext = vm };
    }

    private static Control BuildInsights()
    {
        // 표본이 아니라 호스트의 실제 VM 을 쓴다.
        var vm = FromHost<InsightsViewModel>();
        return vm is null ? NeedsHost("인사이트") : new InsightsView { DataContext = vm };
    }

    private static Control BuildCalendar()
    {
        // 손으로 엮지 않고 호스트 것을 쓴다.
        var vm = FromHost<CalendarViewModel>();
        return vm is null ? NeedsHost("캘린더") : new CalendarView { DataContext = vm };
    }

    private static Control BuildPlan() => new PlanView
    {
        // 갤러리 표본이 아니라 실제 VM
        DataContext = new PlanViewModel(new LocalizationManager())
    };

    /// <summary>
    /// 온보딩 상태 0 — 마법사를 띄우지 않고 검사 모드(PreviewMode)로 연다.
    /// 검사 모드라 OAuth 가 닿지 않는다 — 대기 UI 만 1.2초 구경하고 닫힌다.
    /// </summary>
    private static Control BuildGoogleLogin() => new Lanrera.Avalonia.Views.Onboarding.GoogleLoginView
    {
        PreviewMode = true
    };

    /// <summary>
    /// 온보딩 상태 1 — 검사 모드로 열어 3단계·성공 연출을 그대로 보여 준다.
    /// 성공까지 자동 진행.
    /// </summary>
    private static Control BuildDeviceCheck() => new Lanrera.Avalonia.Views.Onboarding.DeviceCheckView
    {
        PreviewMode = true
    };

    /// <summary>
    /// 온보딩 상태 4 — 검사 모드다. 실제 동기화 상태를 읽지도 쓰지도 않고
    /// 부정형 진행 2초 → 성공 연출로 내려간다.
    /// </summary>
    private static Control BuildInitialSync() => new Lanrera.Avalonia.Views.Onboarding.InitialSyncView
    {
        PreviewMode = true
    };

    private static PriorityStackViewModel? NewPriorityStackViewModel()
    {
        var session = NewSession();
        // A null session means no ISecretProtector could be resolved, and NewSession has already
        // logged why.
        if (session is null) return null;   // 비밀 보호 어댑터가 없는 OS — 안내 화면으로
        return new PriorityStackViewModel(new SampleEmailRepository(), session);
    }

    /// <summary>
    /// DI 에 ISecretProtector 가 있으면 그것을 넘겨 세션을 만들고, 없으면 null 로 내린다 —
    /// 세션이 필요한 패널은 안내문을 낸다.
    /// </summary>
    private static SessionManager? NewSession()
    {
        var protector = FromHost<ISecretProtector>();
        // Null covers both a missing host and a host without this registration; the warning below
        // tells the two apart by checking App.Services.
        if (protector is null)
        {
            Serilog.Log.Warning("[Gallery] 비밀 보호 어댑터 없음({Why}) — 세션이 필요한 패널은 안내문으로 대신한다",
                App.Services is null ? "DI 호스트 없음" : "이 OS 에 ISecretProtector 등록 없음");
            return null;
        }

        // The factory is disposed when this method returns, after AuthLogger has been built from
        // it; anything AuthLogger creates from the factory later comes from an already disposed
        // factory.
        using var loggerFactory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Warning));
        return new SessionManager(new CredentialStorage(new Lanrera.Windows.Core.AppPaths(), protector),
                                  new Lanrera.Windows.Core.EventBus(),
                                  new Lanrera.Windows.Logger.AuthLogger(loggerFactory));
    }

    /// <summary>
    /// Generated by CommunityToolkit.Mvvm for the Selected property, so it runs on every change of
    /// Selected, including the first assignment in the constructor.
    /// </summary>
    partial void OnSelectedChanged(PanelEntry? value)
    {
        // 캔버스는 고를 때마다 새로 그린다 — 항목마다 만들어 두면 모든 화면이 한꺼번에 구독을 붙인다.
        if (value is null) { Current = null; return; }
        try
        {
            // A fresh Control is built on every selection and the previous one is simply dropped,
            // so switching back to an entry rebuilds its view and its view model from scratch.
            Current = value.Build();
        }
        catch (Exception ex)   // 표본이 VM 생성자와 어긋나면 그 항목만 죽지 않게
        {
            Serilog.Log.Warning(ex, "[Gallery] 패널 생성 실패 — {Name}", value.Name);
            Current = new TextBlock
            {
                Margin = new global::Avalonia.Thickness(24),
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Text = "이 패널을 띄우지 못했다:\n\n" + ex.GetType().Name + ": " + ex.Message
            };
        }
    }
}
