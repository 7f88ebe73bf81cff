/*
 * Turns an outgoing request into a send over SMTP or Graph, and reports failure through one
 * exception type that carries a permanent flag and a stable code. MailTransportResolver looks up
 * the sender's registered account. It picks the Graph transport for microsoft or outlook
 * providers, and otherwise builds an SMTP transport from the account's stored host and port or
 * from provider defaults. Both transports sign and build the MIME message, hand it to their sender
 * and map a returned error string to a code. IsPermanent and HasCode let callers choose whether to
 * retry without parsing message text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using MimeKit;

namespace Lanrera.Windows.EmailLogic;

/// <summary>전송 실패의 통제된 형태 — 호출부는 Message 한 줄이 아니라 이 타입으로 분기한다(영구/일시 판단은 곧 재시도 정책이다).</summary>
public sealed class MailTransportException : Exception
{
    /// <summary>
    /// Caps for HasCode: at most 16 levels of wrapping and 64 popped exceptions, so a cyclic or
    /// very wide chain still ends.
    /// </summary>
    private const int MaxChainDepth = 16;
    private const int MaxChainVisits = 64;

    public MailTransportException(string message, bool permanent) : base(message)
    {
        Permanent = permanent;
    }

    /// <summary>영구 실패 — 설정(계정·호스트)이 고쳐지기 전까지 어떤 횟수의 재시도도 성공하지 못한다.</summary>
    public bool Permanent { get; }

    /// <summary>실패의 안정적 코드 — 호출부는 메시지 문장이 아니라 이 코드로 분기한다.
    /// null 이면 분류 미상.</summary>
    public string? Code { get; init; }

    /// <summary>
    /// Codes are plain strings compared with ==. attachment_dropped and hidden_info_left are set by
    /// the service's preflight refusal, and token_missing and send_unverified come from
    /// CodeForSenderError.
    /// </summary>
    public const string AttachmentDropped = "attachment_dropped";
    public const string TokenMissing = "token_missing";
    public const string SendUnverified = "send_unverified";

    /// <summary>가려진 정보(Bcc 목록·첨부 꼬리표)가 남아 발송이 거절됐다.</summary>
    public const string HiddenInfoLeft = "hidden_info_left";

    public const string InvalidRecipient = "invalid_recipient";

    /// <summary>발송기 오류 문자열(Graph·SMTP) → 실패 코드.</summary>
    internal static string? CodeForSenderError(string error) => error switch
    {
        "no access token" or "no graph access token" => TokenMissing,
        "graph send unverified (no response · sent items check failed)"
        or "smtp send unverified (no reply after message data · sent folder not confirmed)" =>
            SendUnverified,
        _ => null,
    };

    /// <summary>발송 미확정 여부(예외 내부에 묻혀도 찾는다) — 보냈는지 모르는 건을 재시도하면 수신자가 둘이 된다.</summary>
    public static bool IsSendUnverified(Exception ex) => HasCode(ex, SendUnverified);

    /// <summary>감싸진 예외 사슬의 어딘가에 지정한 코드가 있는가.</summary>
    public static bool HasCode(Exception? ex, string code)
    {
        // Walks the chain depth-first with an explicit stack rather than recursion, following both
        // AggregateException children and single inner exceptions.
        if (ex is null) return false;
        // 순환 참조에 대비해 깊이와 방문 노드 수를 모두 제한한다.
        var pending = new Stack<(Exception e, int depth)>();
        pending.Push((ex, 0));
        // Each pop counts as one visit. After 64 visits the search stops and reports false, even
        // if nodes are still pending.
        for (var visits = 0; pending.Count > 0 && visits < MaxChainVisits; visits++)
        {
            var (cur, depth) = pending.Pop();
            // The code is compared before the depth cap, so a node at depth 16 can still match;
            // only its children are skipped. Example: an AggregateException holding an IOException
            // and a MailTransportException with send_unverified pushes both at depth 1, pops the
            // last pushed first and returns true.
            if (cur is MailTransportException mt && mt.Code == code) return true;
            if (depth >= MaxChainDepth) continue;
            if (cur is AggregateException agg)
            {
                // For an AggregateException every inner exception is followed, which already
                // covers its InnerException, so the single-inner step below is skipped.
                foreach (var inner in agg.InnerExceptions) if (inner is not null) pending.Push((inner, depth + 1));
                continue;
            }
            if (cur.InnerException is { } next) pending.Push((next, depth + 1));
        }
        return false;
    }
}

/// <summary>
/// Bound to the one host and port the resolver chose; the SmtpSender itself is shared by every
/// instance.
/// </summary>
public sealed class SmtpMailTransport : IMailTransport
{
    private readonly SmtpSender _smtp;
    private readonly string _host;
    private readonly int _port;

    public SmtpMailTransport(SmtpSender smtp, string host, int port)
    {
        _smtp   = smtp;
        _host   = host;
        _port   = port;
    }

    public string Identifier => "SMTP";

    public async Task<MailTransportResult> SendAsync(MailSendRequest request, CancellationToken ct = default)
    {
        // The signed MIME message is rebuilt on every call, so each retry sends a fresh build of
        // the same request.
        var sentMime = request.WithLanreraSignature().BuildMimeMessage();
        var err = await _smtp.SendAsync(request.From, _host, _port, sentMime, ct);
        // The sender reports success as null and failure as a string. Only a string that
        // CodeForSenderError recognises makes the failure permanent, so a missing token or an
        // unverified send is not retried by the service. Any other text stays transient with a
        // null Code.
        if (err is null) return MailTransportResult.Delivered;
        var code = MailTransportException.CodeForSenderError(err);
        throw new MailTransportException(err, permanent: code is not null) { Code = code };
    }

    /// <summary>
    /// Anything that is not a MailTransportException, such as a cancellation or an exception thrown
    /// by the sender, counts as transient.
    /// </summary>
    public bool IsPermanent(Exception error)
        => error is MailTransportException { Permanent: true };
}

public sealed class GraphMailTransport : IMailTransport
{
    private readonly GraphMailSender _graph;

    public GraphMailTransport(GraphMailSender graph)
        => _graph = graph;

    public string Identifier => "Graph";

    public async Task<MailTransportResult> SendAsync(MailSendRequest request, CancellationToken ct = default)
    {
        var sentMime = request.WithLanreraSignature().BuildMimeMessage();
        var err = await _graph.SendAsync(request.From, sentMime, ct);
        // Success is reported as Accepted, where the SMTP path reports Delivered; the service
        // folds this value into its success label.
        if (err is null) return MailTransportResult.Accepted;
        // 전혀 못 보낸 것과 보냈는지 모르는 것(Sent 확인 없음)의 분리 — 후자를 재시도/이관하면 수신자가 둘이 된다.
        var code = MailTransportException.CodeForSenderError(err);
        throw new MailTransportException(err, permanent: code is not null) { Code = code };
    }

    public bool IsPermanent(Exception error)
        => error is MailTransportException { Permanent: true };
}

public sealed class MailTransportResolver
{
    private readonly SmtpSender _smtp;
    private readonly GraphMailSender _graph;
    private readonly UserManager _users;
    private readonly ImapLogger _log;

    public MailTransportResolver(
        SmtpSender smtp,
        GraphMailSender graph,
        UserManager users,
        ImapLogger log)
    {
        _smtp   = smtp;
        _graph  = graph;
        _users  = users;
        _log    = log;
    }

    public async Task<IMailTransport> ResolveTransportAsync(MailSendRequest request, CancellationToken ct = default)
    {
        // A null or whitespace-only From becomes empty and fails permanently before any lookup.
        var account = request.From?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(account))
        {
            OutboxSensor.TransportFailed("MailTransportResolver", "empty_account");
            throw new MailTransportException("Sender account is empty.", permanent: true);
        }

        // 발신 주소는 등록된 계정과 대조해 검증한다.
        UserEntity? user;
        try
        {
            user = await _users.GetAsync(account, ct);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[MailTransportResolver] 계정 조회 실패 {Email}", account);
            // A lookup that throws is wrapped as transient with no Code, unlike the permanent
            // refusals around it.
            throw new MailTransportException("account lookup failed: " + ex.Message, permanent: false);
        }
        if (user is null)
        {
            _log.Error("[MailTransportResolver] 미등록 계정으로 전송 시도: {Email}", account);
            OutboxSensor.TransportFailed("MailTransportResolver", "unregistered_account", null, account);
            throw new MailTransportException($"Unregistered sender account: {account}", permanent: true);
        }

        // A missing provider counts as "google". Only "microsoft" and "outlook", in any letter
        // case, go to Graph.
        var provider = user.Provider?.ToLowerInvariant() ?? "google";
        if (provider is "microsoft" or "outlook")
        {
            _log.Info("[MailTransportResolver] {Email} → Graph (Microsoft)", account);
            return new GraphMailTransport(_graph);
        }

        // SMTP 경로는 계정에 기록된 발송 서버로 보낸다 — 없으면 제공자에서 파생한다.
        var host = string.IsNullOrEmpty(user.SmtpHost) ? SmtpHostFor(provider) : user.SmtpHost;
        // The stored SmtpHost wins. An empty one falls back to the provider policy, which can
        // yield no host (for example for "custom"), and that case is a permanent failure.
        if (string.IsNullOrEmpty(host))
        {
            _log.Error("[MailTransportResolver] {Email} SMTP 호스트 미해석 — provider={Provider}, 저장 SmtpHost 없음", account, provider);
            OutboxSensor.TransportFailed("MailTransportResolver", "smtp_host_unresolved", null, account);
            throw new MailTransportException($"No SMTP host for custom/unknown provider account: {account} (provider={provider})", permanent: true);
        }
        // A stored port of zero or below means none was recorded, so SmtpPort 0 gives host:587.
        var port = user.SmtpPort > 0 ? user.SmtpPort : 587;

        _log.Info("[MailTransportResolver] {Email} → SMTP {Host}:{Port} ({Provider})", account, host, port, provider);
        // Each call returns a new transport instance that wraps the shared sender.
        return new SmtpMailTransport(_smtp, host, port);
    }

    private static string? SmtpHostFor(string provider)
        => MailProviderPolicy.ResolveHosts(provider).SmtpHost;   // "custom" 은 여기서 파생할 수 없다 — 계정 자신의 SmtpHost 가 근거다
}
