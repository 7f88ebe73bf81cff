using System.Text.Json;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// WebSocketManager.Incoming → 도메인 EventBus 브릿지.
///
/// account_notice 프레임은 최상위 kind로 <see cref="AccountSecurityNotice"/>를 게시하고,
/// 알려진 나머지 타입은 조용히 무시하며, 서버 계약에 없는 타입은 로그로 남긴다.
/// </summary>
public sealed class WebSocketMessageRouter(
    WebSocketManager ws,
    EventBus bus,
    ImapLogger log)
{
    private readonly WebSocketManager _ws = ws;
    private readonly EventBus _bus = bus;
    private readonly ImapLogger _log = log;
    private IDisposable? _subscription;

    /// <summary>Incoming 구독 시작. 중복 호출은 무시.</summary>
    public void Start(CancellationToken ct = default)
    {
        // The ??= makes repeated Start calls keep the first subscription; the token is not used.
        _subscription ??= _ws.Incoming.Subscribe(env =>
        {
            // Handler exceptions are caught here so one bad frame does not end the Incoming
            // subscription.
            try { Handle(env); }
            catch (Exception ex) { _log.Warn("WS router error: {Err}", ex.Message); }
        });
    }

    /// <summary>구독 해제. 재구독은 Start 재호출.</summary>
    public void Stop()
    {
        _subscription?.Dispose();
        // Clearing the field lets a later Start subscribe again.
        _subscription = null;
    }

    private void Handle(WsEnvelope env)
    {
        switch (env.Type)
        {
            case "device_change":
                _log.Debug("device_change 수신 — 로컬 반영 미구현(#2248)");
                break;

            case "account_notice":
            {
                // 최상위 kind가 비어 있지 않은 문자열일 때만 게시하고, 그 밖은 버리며 로그로 남긴다.
                if (env.Root.ValueKind == JsonValueKind.Object
                    && env.Root.TryGetProperty("kind", out var kindEl)
                    && kindEl.ValueKind == JsonValueKind.String)
                {
                    // GetString can still return an empty string, so the length check below is
                    // needed before publishing.
                    var k = kindEl.GetString();
                    if (k is { Length: > 0 })
                    {
                        _bus.Publish(new AccountSecurityNotice(k));
                        break;
                    }
                }
                // Reached when kind is missing, not a string, or empty; the frame is dropped.
                _log.Warn("account_notice 버림 reason=no_kind");
                break;
            }

            case "swag":
            case "preai":
            case "ai_processing_error":
                break;

            case "auth_success":
                break;

            case "agent_stream":
                break;

            default:
                // 서버가 보내는 타입은 조용히 무시, 그 밖은 계약 드리프트 의심으로 로그.
                if (!WsMessageTypes.IsServerEmitted(env.Type))
                    _log.Warn("WS 미지 타입 수신 — 서버/클라 계약 드리프트 의심: {Type}", env.Type);
                break;
        }
    }
}
