/*
 * Builds stored insight documents from per-section calculations and re-runs those calculations for
 * documents saved under an older calculation rule. CreateDocumentAsync computes every requested
 * section through ComputeAsync before anything is written, then saves the document with its
 * sections in the first account's store. RecalculateOutdatedAsync picks target documents in one
 * store and hands each to RecalculateOneAsync. That method checks the document's accounts and mail
 * count, recomputes the sections in memory, and then overwrites the saved rows and raises the
 * stored rule number. ComputeAsync is the single dispatch point both paths share, routing each
 * section type to one of the injected calculators.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.Insights;
using Serilog;

namespace Lanrera.Windows.Insights;

/// <summary>
/// The injected calculators are used only through ComputeAsync, and the persistence controller
/// opens a fresh context per store for each read or write.
/// </summary>
public sealed class InsightCalculator(
    PersistenceController persistence,
    EmailStatsCalculator emailStats,
    ActionCalculator action,
    ContactCalculator contact,
    ThreadCalculator thread,
    ReplyIntensityCalculator replyIntensity,
    RecipientGroupCalculator recipientGroup,
    ReadTrackingCalculator readTracking,
    AgentChatActivityCalculator agentChat,
    WorkflowActivityCalculator workflowActivity)
{
    /// <summary>
    /// A document whose stored rule is below this value counts as outdated, so raising the constant
    /// makes every document saved under an earlier value a recalculation target.
    /// </summary>
    public const int CurrentCalcRule = 2;

    /// <summary>
    /// When the decoded metadata is null, the rule is 0, so such a document is always below a
    /// positive current rule.
    /// </summary>
    public static int CalcRuleOf(string? summaryJson)
    {
        var meta = InsightJson.Decode<InsightDocumentMeta>(summaryJson);
        return meta?.CalcRule ?? 0;
    }

    public async Task<Guid> CreateDocumentAsync(
        string title,
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        IReadOnlyList<InsightSectionType> sectionTypes,
        CancellationToken ct = default)
    {
        // The first account is later used as the owning store and as AccountEmail, so an empty
        // list is rejected before any section is computed.
        if (accounts.Count == 0)
            throw InsightError.ContainerUnavailable();

        var computed = new List<(InsightSectionType type, string dataJson)>();
        // A failing section is logged and rethrown, so the method exits before the save and no
        // partial document is stored.
        foreach (var type in sectionTypes)
        {
            try
            {
                var dataJson = await ComputeAsync(type, accounts, period, ct);
                computed.Add((type, dataJson));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[InsightCalculator] compute_section failed: {Section}", type.RawValue());
                throw;
            }
        }

        // SummaryJson carries only the current rule here, leaving the metadata's title and account
        // list at their defaults; the full list is kept comma-joined in AccountEmails.
        var doc = new InsightDocument
        {
            Id = Guid.NewGuid(),
            AccountEmail = accounts[0],
            PeriodType = period.Type.RawValue(),
            PeriodStart = period.Start,
            PeriodEnd = period.End,
            GeneratedAt = DateTime.UtcNow,
            Title = title,
            AccountEmails = string.Join(",", accounts),
            SummaryJson = InsightJson.Encode(new InsightDocumentMeta { CalcRule = CurrentCalcRule })
        };
        // Order is the section's index in the requested list, since any failure throws; for
        // [Volume, TopSenders], Volume gets 0 and TopSenders gets 1.
        for (var i = 0; i < computed.Count; i++)
        {
            doc.Sections.Add(new InsightSection
            {
                Id = Guid.NewGuid(),
                DocumentId = doc.Id,
                SectionType = computed[i].type.RawValue(),
                Order = i,
                DataJson = computed[i].dataJson,
                UpdatedAt = DateTime.UtcNow
            });
        }

        // The sections are attached through the document's collection, so adding the document to
        // the context inserts them in the same SaveChanges call.
        await using (var ctx = persistence.OpenStoreFor(accounts[0]).Create())
        {
            ctx.InsightDocuments.Add(doc);
            await ctx.SaveChangesAsync(ct);
        }

        return doc.Id;
    }

    public async Task<InsightRecalcResult> RecalculateOutdatedAsync(
        string storeAccount, IReadOnlyCollection<string> linkedAccounts,
        Guid? docId = null, CancellationToken ct = default)
    {
        // A document counts as kept whenever RecalculateOneAsync returns false, whether it was
        // skipped, missing or failed.
        var recalculated = 0;
        var kept = 0;
        try
        {
            List<Guid> targets;
            await using (var ctx = persistence.OpenStoreFor(storeAccount).Create())
            {
                // CalcRuleOf is not translatable to SQL, so the rows are loaded first and the
                // calculation-rule filter runs in memory; only the id and summary are fetched to
                // keep that load small. A given document id is recomputed whatever its rule.
                targets = (await ctx.InsightDocuments.AsNoTracking()
                        .Where(d => docId == null || d.Id == docId)
                        .Select(d => new { d.Id, d.SummaryJson }).ToListAsync(ct))
                    .Where(d => docId != null || CalcRuleOf(d.SummaryJson) < CurrentCalcRule)
                    .Select(d => d.Id).ToList();
            }

            // Documents are processed one after another, and each one opens its own contexts.
            for (var i = 0; i < targets.Count; i++)
            {
                var id = targets[i];
                if (await RecalculateOneAsync(storeAccount, id, linkedAccounts, ct))
                    recalculated++;
                else
                    kept++;
            }

            // Nothing is logged when no document qualified.
            if (targets.Count > 0)
                Log.Information("[인사이트] 옛 계산 규칙 문서 다시 세기 대상={Total} 바꿈={Done} 옛 숫자로 둠={Kept}",
                    targets.Count, recalculated, kept);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while any other failure is only logged. The
            // counts gathered so far are still returned, and documents not yet reached appear in
            // neither count.
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[인사이트] 옛 계산 규칙 문서 다시 세기 실패 — 옛 숫자로 둔다 바꿈={Done}", recalculated);
        }

        return new InsightRecalcResult(recalculated, kept);
    }

    /// <summary>
    /// 문서 1개를 다시 세운다. 문서의 계산 재료 계정 가운데 하나라도 지금 안 잇는 계정이면 건드리지 않는다 —
    /// 그 재료를 이루던 메일이 화면에 없으니 새 숫자를 낼 수 없는데, 다시 세우면 빈 값이 옛 숫자를 덮어 쓴다.
    /// 문서가 없거나 계정이 하나도 없으면 그 자체로 건드릴 게 없다. 그 밖의 실패도 그 문서만 건드리지 않고 남긴다.
    /// 바뀌었으면 <c>true</c>.
    /// </summary>
    private async Task<bool> RecalculateOneAsync(
        string storeAccount, Guid documentId, IReadOnlyCollection<string> linkedAccounts, CancellationToken ct)
    {
        InsightDocument? doc;
        await using (var ctx = persistence.OpenStoreFor(storeAccount).Create())
        {
            // This untracked copy only supplies the accounts, period and section list; the write
            // later reloads a tracked copy.
            doc = await ctx.InsightDocuments.AsNoTracking().Include(d => d.Sections)
                .FirstOrDefaultAsync(d => d.Id == documentId, ct);
        }
        if (doc == null) return false;

        var accounts = InsightPayloadBuilder.InsightDocumentMetaOf(doc).Accounts;
        // With no account list in the metadata, the single AccountEmail stands in as the only
        // account.
        if (accounts.Count == 0 && !string.IsNullOrEmpty(doc.AccountEmail))
            accounts = new List<string> { doc.AccountEmail };

        // 재료 계정이 하나라도 사라진 채 세우면 산정이 계정을 소리 없이 빠뜨려, 새 숫자가 옛 숫자보다 작아질 수 있다(숫자가 줄어 보인다).
        // 낼 숫자를 해칠 바에는 새로 세우지 않는다.
        var unlinked = accounts.Count(a =>
            !linkedAccounts.Contains(a, StringComparer.OrdinalIgnoreCase));
        if (accounts.Count == 0 || unlinked > 0)
        {
            Log.Information("[인사이트] 옛 문서를 다시 세지 않음 — 계정 없음 또는 연결 끊김 doc={Doc} 계정={Count} 끊김={Unlinked}",
                documentId, accounts.Count, unlinked);
            return false;
        }

        // An unrecognised period type falls back to Month; start and end still come from the saved
        // document.
        var periodType = InsightPeriodTypeExtensions.FromRawValue(doc.PeriodType) ?? InsightPeriodType.Month;
        var period = new InsightPeriod(doc.PeriodStart, doc.PeriodEnd, periodType);

        // 재료(메일)가 묻힌 저장소의 문서만 세운다. 그 기간에 메일이 하나도 없으면 섹션이 전부 빈 값으로 나와 멀쩡한 숫자를 가리므로 안 세운다.
        var mails = 0;
        // Each account's mails are counted in that account's own store and summed, so only a zero
        // total across all accounts stops the recalculation.
        foreach (var account in accounts)
        {
            await using var ctx = persistence.OpenStoreFor(account).Create();
            mails += await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period).CountAsync(ct);
        }
        if (mails == 0)
        {
            Log.Information("[인사이트] 옛 문서를 다시 세지 않음 — 그 기간 메일이 없다 doc={Doc} 계정={Count}",
                documentId, accounts.Count);
            return false;
        }

        var fresh = new Dictionary<Guid, string>();
        // Results are keyed by section id, so each new value goes back onto the same row. Sections
        // of an unknown type are skipped and keep their old data.
        foreach (var section in doc.Sections)
        {
            if (InsightSectionTypeExtensions.FromRawValue(section.SectionType) is not { } type)
            {
                Log.Information("[인사이트] 옛 문서 섹션 건너뜀 — 모르는 종류 doc={Doc} 칸={Section}", documentId, section.Id);
                continue;
            }
            // One failing section abandons the whole document before any write, so a document is
            // never left with a mix of old and new sections. ComputeAsync's NotImplemented error
            // ends up here as well.
            try { fresh[section.Id] = await ComputeAsync(type, accounts, period, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Warning(ex, "[인사이트] 옛 문서 다시 세기 실패 — 옛 숫자로 둔다 doc={Doc} 종류={Type}",
                    documentId, type.RawValue());
                return false;
            }
        }

        await using (var ctx = persistence.OpenStoreFor(storeAccount).Create())
        {
            // The document may have been deleted since the first read; in that case nothing is
            // written.
            var saved = await ctx.InsightDocuments.Include(d => d.Sections)
                .FirstOrDefaultAsync(d => d.Id == documentId, ct);
            if (saved == null) return false;
            var now = DateTime.UtcNow;
            // Every updated section gets the same timestamp, and a section missing from the
            // results keeps both its data and its time.
            foreach (var section in saved.Sections)
                if (fresh.TryGetValue(section.Id, out var data)) { section.DataJson = data; section.UpdatedAt = now; }
            // The existing metadata is decoded and kept, so only the rule number changes; if it
            // cannot be decoded, a default object is used instead.
            var meta = InsightJson.Decode<InsightDocumentMeta>(saved.SummaryJson) ?? new InsightDocumentMeta();
            meta.CalcRule = CurrentCalcRule;
            saved.SummaryJson = InsightJson.Encode(meta);
            await ctx.SaveChangesAsync(ct);
        }
        return true;
    }

    private Task<string> ComputeAsync(
        InsightSectionType type, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        // Most calculators receive the full account list. ReplyIntensity also gets a fixed 10.
        // AgentChatActivity uses only the first account. WorkflowActivity takes no accounts at
        // all.
        switch (type)
        {
            case InsightSectionType.Volume:
            case InsightSectionType.ReplyRate:
            case InsightSectionType.Unanswered:
            case InsightSectionType.ForwardStats:
            case InsightSectionType.MonthOverMonth:
            case InsightSectionType.AwaitingReply:
            case InsightSectionType.UnreadNewsletters:
            case InsightSectionType.LongestThreads:
            case InsightSectionType.AutomatedSenderRatio:
            case InsightSectionType.CategoryBreakdown:
                return emailStats.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.ReminderStats:
            case InsightSectionType.FlagStats:
            case InsightSectionType.AccountStats:
                return action.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.TopSenders:
            case InsightSectionType.TopRecipients:
            case InsightSectionType.NewContacts:
            case InsightSectionType.TopCollaborators:
            case InsightSectionType.FadingContacts:
            case InsightSectionType.RelationshipTrend:
            case InsightSectionType.OneWayRelationship:
            case InsightSectionType.DomainAnalysis:
                return contact.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.ThreadDepth:
            case InsightSectionType.ResponseTime:
            case InsightSectionType.TimePattern:
            case InsightSectionType.AfterHours:
                return thread.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.ReplyIntensity:
                return replyIntensity.ComputeAsync(accounts, period, 10, ct);

            case InsightSectionType.RecipientGroupOutbound:
            case InsightSectionType.RecipientGroupInbound:
            case InsightSectionType.RecipientGroupShared:
            case InsightSectionType.NetworkGroupRecommendation:
                return recipientGroup.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.UserReadRate:
            case InsightSectionType.ReadRateSummary:
            case InsightSectionType.BurningAnalysis:
            case InsightSectionType.AiReplySuggestion:
            case InsightSectionType.AiForwardSuggestion:
            case InsightSectionType.WorkflowDependency:
            case InsightSectionType.ReadTimePattern:
                return readTracking.ComputeAsync(type, accounts, period, ct);

            case InsightSectionType.AgentChatActivity:
                return agentChat.ComputeAsync(accounts[0], period, ct);

            case InsightSectionType.WorkflowActivity:
                return workflowActivity.ComputeAsync(period, ct);

            default:
                // Creating a document with this type fails outright, while a recalculation treats
                // it as a failed section and keeps the old numbers.
                throw InsightError.NotImplemented(type);
        }
    }
}

/// <summary>
/// Stored as JSON in a document's SummaryJson under the lower-case property names below; a missing
/// calcRule reads back as 0.
/// </summary>
public sealed class InsightDocumentMeta
{
    [JsonPropertyName("calcRule")]
    public int CalcRule { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, which RecalculateOneAsync treats as the signal to fall back to
    /// the document's AccountEmail.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<string> Accounts { get; set; } = new();
}
