using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using System.Net.NetworkInformation;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// 에이전트 카드의 "지금 무슨 단계인지" 뷰모델.
///
/// Assess → Plan → Execute → Reflect 4단계 진행을 <see cref="CurrentPhase"/>로
/// 반영한다. Execute 단계에서는 현재 단계의 제목·진행과 스트리밍 중인 본문을 더한다.
///
/// 연결 상태: WebSocket 연결/끊김(<see cref="WebSocketConnectionChanged"/>)과
/// 망 상실(<see cref="NetworkAvailabilityChanged"/>)을 <see cref="Connection"/>으로
/// 축약해 카드 머리의 닷 색을 정한다.
/// </summary>
public sealed partial class AgentProgressViewModel : ObservableObject, IDisposable
{
    /// <summary>AgentPipeline.Phase의 UI 축약 — 에이전트 카드 애니메이션 단계.</summary>
    public enum Phase
    {
        Idle,      // 대기 (아직 방향 선택 단계)
        Assess,    // 먼저 살펴보는 중
        Plan,      // 계획하는 중
        Execute,   // 곧장 하는 중 (Execute 진행은 단계 카드가 담당)
        Reflect,   // 하던 흐름 마무리
        Completed, // 성공적으로 끝남
        Error,     // 실패
    }

    public enum ConnectionState
    {
        Connected,
        Reconnecting,
        Offline,
    }

    [ObservableProperty] private Phase _currentPhase;
    [ObservableProperty] private string _currentStepTitle = "";
    [ObservableProperty] private int _currentStepIndex;

    /// <summary>현재 단계에서 지금까지 도착한 부분 텍스트 누적(스트림 중).</summary>
    [ObservableProperty] private string _streamedText = "";

    /// <summary>StreamedText가 스트리밍 중인지(커서 표시).</summary>
    [ObservableProperty] private bool _isStreaming;

    [ObservableProperty] private ConnectionState _connection;

    // EventBus 구독 해제 토큰
    private readonly IDisposable? _connSub;
    private readonly IDisposable? _netSub;

    private bool _networkAvailable = true;

    public AgentProgressViewModel(EventBus? bus = null)
    {
        // The starting state is read once from the OS so the card shows Offline before any bus
        // event arrives; otherwise Connection keeps its default, Connected.
        _networkAvailable = NetworkInterface.GetIsNetworkAvailable();
        if (!_networkAvailable)
            Connection = ConnectionState.Offline;

        // With no bus both subscriptions stay null, so Connection only reflects the startup
        // network check and Dispose has nothing to release.
        _connSub = bus?.On<WebSocketConnectionChanged>().Subscribe(e =>
            UiThread.Post(() => Connection = e.Connected
                ? ConnectionState.Connected
                : _networkAvailable ? ConnectionState.Reconnecting : ConnectionState.Offline));

        _netSub = bus?.On<NetworkAvailabilityChanged>().Subscribe(e =>
            UiThread.Post(() =>
            {
                // The flag is stored before the branch so a later socket-drop event can pick
                // Reconnecting or Offline correctly.
                _networkAvailable = e.Available;
                if (!e.Available) Connection = ConnectionState.Offline;
                else if (Connection == ConnectionState.Offline)
                    Connection = ConnectionState.Reconnecting; // 망 복귀 → WS 재연결 대기
            }));
    }

    /// <summary>새 turn 시작 — 단계·스트림 초기화.</summary>
    public void ResetForNewTurn()
    {
        CurrentPhase = Phase.Idle;
        CurrentStepTitle = "";
        CurrentStepIndex = 0;
        StreamedText = "";
        IsStreaming = false;
    }

    /// <summary>단계 전환 등 외부에서 현재 단계를 직접 밀고 싶을 때.</summary>
    public void IngestPhase(Phase phase) => CurrentPhase = phase;

    /// <summary>Execute 단계 시작(단계 진입) — 제목·인덱스 갱신, 누적 텍스트 초기화.</summary>
    public void IngestStepStarted(string title, int index)
    {
        CurrentPhase = Phase.Execute;
        CurrentStepTitle = title;
        CurrentStepIndex = index;
        StreamedText = ""; // 새 단계 → 스트림 버퍼 초기화
        IsStreaming = false;
    }

    /// <summary>부분 텍스트 누적(스트림).</summary>
    public void IngestPartial(string delta)
    {
        // Null or empty deltas are ignored so they cannot switch the streaming cursor on without
        // adding text.
        if (string.IsNullOrEmpty(delta)) return;
        StreamedText += delta;
        IsStreaming = true;
    }

    /// <summary>도구 호출(효과 행위) — 스트림 일시 중단.</summary>
    public void IngestToolCall()
    {
        IsStreaming = false;
    }

    public void IngestCompleted()
    {
        CurrentPhase = Phase.Completed;
        IsStreaming = false;
    }
    public void IngestError()
    {
        CurrentPhase = Phase.Error;
        IsStreaming = false;
    }

    public void Dispose()
    {
        _connSub?.Dispose();
        _netSub?.Dispose();
    }
}
