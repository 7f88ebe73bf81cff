using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using LanreraProposal = Lanrera.Windows.AiProposal.Models.AiProposal;
using Serilog;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// Owl 제안/WS 허브.
///
/// swag envelope → 서버 plain <see cref="AiWebSocketEmail"/>[] → <see cref="AiResultIngestService.HandleSwagAsync"/>
/// (단일 공개 진입점). auth_success는 보조 요약 백필 트리거로만 쓴다.
/// </summary>
public sealed class AiProposalBroker
{
    private readonly WebSocketManager _ws;
    private readonly ApiClient _api;
    private readonly EventBus _bus;
    private readonly AiResultIngestService _ingest;
    private readonly AiRequestManager _requests;

    private IDisposable? _subscription;

    public ObservableCollection<LanreraProposal> Proposals { get; } = new();

    public AiProposalBroker(
        WebSocketManager ws,
        ApiClient api,
        EventBus bus,
        AiResultIngestService ingest,
        AiRequestManager requests)
    {
        _ws = ws;
        _api = api;
        _bus = bus;
        _ingest = ingest;
        _requests = requests;
    }

    public void Start()
    {
        // Calling Start twice overwrites the handle without disposing the first subscription,
        // leaving two live handlers.
        _subscription = _ws.Incoming.Subscribe(OnEnvelope);
    }

    public void Stop()
    {
        // Safe to call before Start or twice; the null check and reset make repeat calls no-ops.
        _subscription?.Dispose();
        _subscription = null;
    }

    private void OnEnvelope(WsEnvelope envelope)
    {
        // Any exception from a handler is logged and swallowed so one malformed envelope does not
        // break the Incoming subscription.
        try
        {
            switch (envelope.Type)
            {
                case "swag":
                {
                    OnSwag(envelope);
                    break;
                }

                case "auth_success":
                {
                    // 인증 성공 직후 보조 트리거로 요약 백필을 발사한다. 완료를 기다리지 않는다.
                    _ = BootstrapObservedAsync();
                    break;
                }

                case "preai":
                {
                    // 폐기된 메시지 — 인제스트 경로는 없다. 수신되면 경고만 남긴다.
                    Log.Warning("[AiProposalBroker] preai 메시지 수신 — Phase 1 폐기로 무시");
                    break;
                }

                case "ai_processing_error":
                {
                    Log.Warning("[AiProposalBroker] ai_processing_error 수신 — Phase 1 폐기로 무시");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AiProposalBroker envelope handling failed (type={Type})", envelope.Type);
        }
    }

    /// <summary>
    /// swag 수신. envelope data를 plain <see cref="AiWebSocketEmail"/>[]로 디코드해 인제스트로 위임한다.
    /// </summary>
    private void OnSwag(WsEnvelope envelope)
    {
        var dataEl = ResolveSwagData(envelope);
        if (dataEl == null)
        {
            // 봉투에서 데이터를 끝까지 못 찾음 — 형태 불일치 경고.
            Log.Warning("[AiProposalBroker] swag 봉투 형태 미해석 — 폐기 (Data={DataKind}, Payload={PayloadKind})",
                envelope.Data.ValueKind, envelope.Payload.ValueKind);
            return;
        }
        var emails = AiWebSocketEnvelope.DecodeData(dataEl.Value);
        // A resolved element that decodes to no emails is dropped here, so the ingest service is
        // never called with an empty list.
        if (emails.Count == 0)
        {
            // 데이터는 찾았는데 디코드 결과 0건 — 인제스트할 행 없음.
            Log.Warning("[AiProposalBroker] swag data 디코드 0건 — 폐기 (ValueKind={Kind})", dataEl.Value.ValueKind);
            return;
        }
        // Fire-and-forget keeps the subscription callback from blocking on storage;
        // IngestSwagAsync catches everything, so no exception escapes unobserved.
        _ = IngestSwagAsync(emails);
    }

    private async Task IngestSwagAsync(List<AiWebSocketEmail> emails)
    {
        try
        {
            await _ingest.HandleSwagAsync(new AiWebSocketEnvelope { Type = "swag", Data = emails });
        }
        catch (Exception ex)
        {
            // 실패하면 AI 요약 본문이 유실된다 — 숨기지 않고 가시화한다.
            Log.Error(ex,
                "[AiProposalBroker] swag 인제스트 실패 — AI 요약 {Count}건 유실 (ids={Ids})",
                emails.Count, ActionLog.Mails(emails.ConvertAll(e => e.Id)));
        }
    }

    /// <summary>
    /// auth_success 보조 트리거 — 필요하면 요약 백필을 실행한다.
    /// </summary>
    private async Task BootstrapObservedAsync()
    {
        try
        {
            await _requests.BootstrapSummariesIfNeededAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[AiProposalBroker] auth_success 요약 백필 보조 트리거 처리 실패");
        }
    }

    /// <summary>
    /// 봉투에서 <see cref="AiWebSocketEmail"/> 데이터(JSON 표현)를 찾는다:
    /// data 배열 우선, wrapped data(data.data), 직속 객체, 그다음 payload 배열 또는 payload.data. 못 찾으면 null.
    /// </summary>
    private static JsonElement? ResolveSwagData(WsEnvelope envelope)
    {
        // data가 배열 → data; data가 {"data": ...} → wrapped; data가 단일 객체 → 직속.
        var data = envelope.Data;
        // Resolution order matters: an array in data wins, then a nested "data" property, then
        // data itself as a single object. Payload is consulted only when data is neither array nor
        // object, and a bare payload object is not accepted.
        if (data.ValueKind == JsonValueKind.Array)
        {
            return data;
        }
        // An object that has a "data" property is unwrapped even if it also looks like a single
        // email, so {"data": ...} never reaches the decoder as the outer object.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("data", out var wrapped))
        {
            return wrapped;
        }
        if (data.ValueKind == JsonValueKind.Object)
        {
            return data;
        }
        // data로 못 찾으면 payload로 폴백(배열 또는 wrapped만).
        var payload = envelope.Payload;
        if (payload.ValueKind == JsonValueKind.Array)
        {
            return payload;
        }
        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("data", out var wrappedPayload))
        {
            return wrappedPayload;
        }
        return null;
    }

    /// <summary>
    /// [SSOT:ai-proposal] 제안 판정 피드백. 받을 서버 끝점이 없어 송신하지 않는다.
    /// 동의 경계(고친 내용 전송 전제)는 판정과 무관하게 그대로 지킨다.
    /// </summary>
    public Task FeedbackAsync(
        string proposalId,
        string verdict,
        string? edit,
        string accountEmail,
        CancellationToken ct = default)
    {
        // 동의 경계는 판정 경로와 무관하게 유지한다 — 문체 맞춤 OFF면 고친 내용을 서버로 보내지 않는다.
        if (edit != null && !ConsentManager.IsGranted(ConsentItem.WritingStyle))
        {
            Log.Information("[AiProposalBroker] 문체 맞춤 동의 없음 — 피드백에서 고친 내용을 뺀다 verdict={Verdict}", verdict);
            edit = null;
        }

        // Nothing is sent; the call always completes immediately and ct is unused.
        Log.Debug("[AiProposalBroker] 제안 판정 피드백 — 받을 서버 끝점이 없어 보내지 않음 verdict={Verdict} 고친내용={HasEdit}", verdict, edit != null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// [SSOT:ai-proposal] 워크플로우 피드백 POST /workflow/feedback.
    /// </summary>
    public Task<bool> WorkflowFeedbackAsync(object payload, CancellationToken ct = default)
    {
        // Returns the ApiClient result unchanged; the payload shape is left to the caller.
        return _api.PostJsonAsync<object>("/workflow/feedback", payload, ct);
    }
}
