/*
 * Builds a detail view model for one stored insight document and gives it a way to rename that
 * document later. CreateAsync reads the document and its sections from the account's store in a
 * short-lived context, then orders the sections. It passes them on with the shared services and a
 * closure over PersistTitleAsync, which reopens the store to save a new title.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 인사이트 문서/상세 빌더 — macOS `InsightDetailViewModel.factory(context:)`와 1:1 대응.
/// </summary>
public sealed class InsightDetailViewModelFactory
{
    private readonly PersistenceController _persistence;
    private readonly InsightMailSendViewModelFactory _mailFactory;
    private readonly InsightDrilldownService _drilldownService;
    private readonly InsightAICommentStore _commentStore;
    private readonly IServiceProvider? _services;

    public InsightDetailViewModelFactory(PersistenceController persistence, InsightMailSendViewModelFactory mailFactory,
        InsightAICommentStore commentStore, IServiceProvider? services = null)
    {
        _persistence = persistence;
        _mailFactory = mailFactory;
        _drilldownService = new InsightDrilldownService(new InsightQuery(persistence), null);
        _commentStore = commentStore;
        _services = services;
    }

    public async Task<InsightDetailViewModel?> CreateAsync(string accountEmail, Guid documentId)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // AsNoTracking fits here because the context is disposed when the method returns. Include
        // loads the sections in the same query, so the ordering below has them.
        var doc = await ctx.InsightDocuments.AsNoTracking().Include(d => d.Sections).
            FirstOrDefaultAsync(d => d.Id == documentId);
        if (doc is null) return null;
        (_services?.GetService(typeof(IMcpServices)) as IMcpServices)?.Insights?.UseDocument(accountEmail, doc);
        var sections = doc.Sections.OrderBy(s => s.Order).ToList();
        // Captures the account and the document id, so the view model can save a title without
        // knowing which store holds the document.
        async Task<bool> Persist(string newTitle) => await PersistTitleAsync(accountEmail, documentId, newTitle);
        return new InsightDetailViewModel(doc, sections, _mailFactory, _drilldownService, _commentStore, Persist);
    }

    private async Task<bool> PersistTitleAsync(string accountEmail, Guid documentId, string newTitle)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // Uses a fresh tracked context because the earlier read was untracked and its context is
        // already gone. Returns false if the document was removed in the meantime.
        var row = await ctx.InsightDocuments.FirstOrDefaultAsync(d => d.Id == documentId);
        if (row is null) return false;
        row.Title = newTitle;
        await ctx.SaveChangesAsync();
        return true;
    }
}
