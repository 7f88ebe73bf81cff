using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// AI 요약의 액션 정보를
/// 메모리(EmailEntity.Action)와 DB(Emails.Action) 양쪽에 반영한다.
/// </summary>
public sealed class EmailActionHelper
{
    private readonly PersistenceController _persistence;

    public EmailActionHelper(PersistenceController persistence)
    {
        _persistence = persistence;
    }

    public static EmailAction? ActionInfo(EmailEntity email) => EmailAction.FromJson(email.Action);

    public static EmailAction? ActionInfo(string? actionJson) => EmailAction.FromJson(actionJson);

    /// <summary>EmailAction 을 직렬화하여 email.Action 과 DB 에 기록</summary>
    public async Task UpdateAsync(EmailAction info, EmailEntity email, CancellationToken ct = default)
    {
        email.Action = info.ToJson();
        // Without an account the change stays in memory only, because the store is chosen per
        // account.
        if (email.AccountEmail is null) return;
        await PersistActionAsync(email.AccountEmail, email.Id, email.Action, ct);
    }

    /// <summary>
    /// 완료된 액션의 키를 <c>"/{key}"</c> 로 바꿔 기록한다. 그 밖의 키는 손실 없이 보존해 직렬화한다.
    /// </summary>
    public async Task MarkActionCompletedAsync(EmailEntity email, string key, CancellationToken ct = default)
    {
        var updated = MarkActionCompletedJson(email.Action, key);
        if (updated == null) return;
        email.Action = updated;
        if (email.AccountEmail is null) return;
        await PersistActionAsync(email.AccountEmail, email.Id, updated, ct);
    }

    /// <summary>
    /// 키 변환. 입력: 래핑형(<c>{"action":{…}}</c>, 래퍼를 보존하며 적용) 또는 최상위 평면.
    /// 키 부재 또는 파싱 불가는 null(변경 없음) — 액션 JSON 의 다른 필드를 손상하지 않는다.
    /// </summary>
    public static string? MarkActionCompletedJson(string? actionJson, string key)
    {
        if (string.IsNullOrWhiteSpace(actionJson)) return null;
        Dictionary<string, System.Text.Json.JsonElement>? root;
        try
        {
            root = System.Text.Json.JsonSerializer.Deserialize<
                Dictionary<string, System.Text.Json.JsonElement>>(actionJson);
        }
        catch { return null; }
        if (root == null) return null;

        bool wrapped = false;
        var target = root;
        // The "action" wrapper is used only when it is a JSON object; otherwise the top level is
        // the target.
        if (root.TryGetValue("action", out var inner) && inner.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            target = System.Text.Json.JsonSerializer.Deserialize<
                Dictionary<string, System.Text.Json.JsonElement>>(inner)
                ?? new Dictionary<string, System.Text.Json.JsonElement>();
            wrapped = true;
        }
        // A missing key returns null so the caller leaves memory and DB untouched; an already
        // completed "/key" is not matched again.
        if (!target.TryGetValue(key, out var value)) return null;

        target.Remove(key);
        // The value is kept as is; only the key gains the "/" prefix, e.g. "reply" becomes
        // "/reply".
        target["/" + key] = value;
        var output = wrapped
            ? new Dictionary<string, object?>(
                root.Select(kv => new KeyValuePair<string, object?>(kv.Key, kv.Value)))
            : target.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
        // Replaces the original wrapper, so sibling top-level fields survive unchanged.
        if (wrapped) output["action"] = target;
        return System.Text.Json.JsonSerializer.Serialize(output);
    }

    /// <summary>
    /// email.Action 을 변경하지 않고 현재 값을 그대로 DB 에 기록한다.
    /// </summary>
    public Task PersistRawActionAsync(EmailEntity email, CancellationToken ct = default) =>
        email.AccountEmail is null
            ? Task.CompletedTask
            : PersistActionAsync(email.AccountEmail, email.Id, email.Action, ct);

    private async Task PersistActionAsync(string accountEmail, string emailId, string? actionJson, CancellationToken ct)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var entity = await ctx.Emails.FirstOrDefaultAsync(e => e.Id == emailId, ct);
        // A row missing from the account store is ignored; the in-memory value is already changed
        // by then.
        if (entity == null) return;
        entity.Action = actionJson;
        await ctx.SaveChangesAsync(ct);
    }
}
