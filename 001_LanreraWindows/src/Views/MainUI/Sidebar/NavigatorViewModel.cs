using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MailKit;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Services;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>
/// The navigator's state: which mailbox (inbox type) is selected, and the folder/label tree nodes
/// the sidebar renders. Also maps inbox types to folder roles and display names.
/// </summary>
public partial class NavigatorViewModel : ObservableObject
{
    /// <summary>The standard boxes shown for an account and in the combined (all accounts) section.</summary>
    public static readonly IReadOnlyList<string> DefaultAllMailInboxTypes =
        new[] { "Received", "Important", "Sent", "Draft", "Spam", "Trash" };

    // Gmail's inbox category tabs (the inbox types a Gmail row can carry besides its folders).
    private static readonly string[] GmailCategoryInboxTypes = { "Social", "Promotions", "Updates", "Forums" };

    private static readonly HashSet<string> StandardFolderRoles = new(StringComparer.OrdinalIgnoreCase)
        { "inbox", "important", "sent", "draft", "trash", "spam", "all_mail", "archive", "starred" };

    private readonly UserManager _users;
    private readonly IEmailRepository _emails;

    private IReadOnlyList<UserEntity> _allAccounts = Array.Empty<UserEntity>();
    // account (lower-case) → counts per inbox type (lower-case): (total, unread).
    private IReadOnlyDictionary<string, Dictionary<string, (int Total, int Unread)>> _counts =
        new Dictionary<string, Dictionary<string, (int Total, int Unread)>>();
    // account (lower-case) → folder paths that are not standard roles (IMAP folders).
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _folderPaths =
        new Dictionary<string, IReadOnlyList<string>>();
    // account (lower-case) → user labels (Gmail) or master categories (Outlook) from the server.
    private readonly Dictionary<string, IReadOnlyList<string>> _customLabels = new(StringComparer.OrdinalIgnoreCase);
    // account → the account's own IMAP folders ("A/B" paths) as the server last listed them.
    private readonly Dictionary<string, IReadOnlyList<string>> _imapFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _labelsLock = new();

    private string? _selectedEmailAccount;
    private string _selectedInboxType = "Received";

    public NavigatorViewModel(UserManager users, IEmailRepository emails)
    {
        _users = users;
        _emails = emails;
    }

    public sealed record InboxInfo(string InboxType, string DisplayName);

    public sealed partial class InboxFolderNode : ObservableObject
    {
        public string Name { get; init; } = string.Empty;
        public string FullPath { get; init; } = string.Empty;
        public string DisplayName => Name;
        public int Depth { get; init; }
        public List<InboxFolderNode> Children { get; } = new();
        public bool HasChildren => Children.Count > 0;

        [ObservableProperty]
        private bool _isExpanded;
        [ObservableProperty]
        private bool _isSelected;
    }

    public event EventHandler? InboxSelectionChanged;
    public event EventHandler? AccountSelectionChanged;
    public event EventHandler? CountsChanged;

    /// <summary>The selected account; null or empty means all accounts.</summary>
    public string? SelectedEmailAccount
    {
        get => _selectedEmailAccount;
        set
        {
            if (string.Equals(_selectedEmailAccount, value, StringComparison.OrdinalIgnoreCase)) return;
            _selectedEmailAccount = value;
            OnPropertyChanged();
            AccountSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The selected box: a standard inbox type, a label or a folder path.</summary>
    public string SelectedInboxType
    {
        get => _selectedInboxType;
        set
        {
            value = string.IsNullOrEmpty(value) ? "Received" : value;
            if (string.Equals(_selectedInboxType, value, StringComparison.Ordinal)) return;
            _selectedInboxType = value;
            OnPropertyChanged();
            InboxSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Every linked account.</summary>
    public IReadOnlyList<UserEntity> AllEmailAccounts => _allAccounts;

    /// <summary>The linked accounts that are signed in.</summary>
    public IReadOnlyList<UserEntity> ConnectedEmailAccounts => _allAccounts.Where(a => a.IsLoggedIn).ToList();

    /// <summary>False until the first count pass has finished.</summary>
    public bool IsCountsLoaded { get; private set; }

    public async Task InitializeAsync()
    {
        await RefreshCountsAsync();
    }

    public void SelectAccountAndInbox(string? account, string inboxType)
    {
        SelectedEmailAccount = string.IsNullOrEmpty(account) ? null : account;
        SelectedInboxType = inboxType;
    }

    /// <summary>Moves the selection up or down the boxes the sidebar shows for the current scope.</summary>
    public void MoveInboxSelection(int delta)
    {
        var order = string.IsNullOrEmpty(SelectedEmailAccount)
            ? DefaultAllMailInboxTypes.Append("Archive").ToList()
            : NormalInboxInfos(SelectedEmailAccount!).Select(i => i.InboxType)
                .Append("Starred").Append("Archive")
                .Concat(CategoryInboxInfos(SelectedEmailAccount!).Select(i => i.InboxType))
                .Concat(CustomLabels(SelectedEmailAccount!))
                .ToList();
        if (order.Count == 0) return;
        int index = order.FindIndex(t => string.Equals(t, SelectedInboxType, StringComparison.OrdinalIgnoreCase));
        int next = index < 0 ? 0 : Math.Clamp(index + delta, 0, order.Count - 1);
        SelectedInboxType = order[next];
    }

    /// <summary>Display names depend on the language: tells the sidebar to redraw.</summary>
    public void RaiseDisplayRefresh()
    {
        OnPropertyChanged(string.Empty);
        CountsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── counts ─────────────────────────────────────────────────────────

    /// <summary>Reloads the accounts and counts every account's boxes from the local store.</summary>
    public async Task RefreshCountsAsync()
    {
        try
        {
            _allAccounts = await _users.GetLinkedEmailsAsync();
            var counts = new Dictionary<string, Dictionary<string, (int Total, int Unread)>>(StringComparer.OrdinalIgnoreCase);
            var folders = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in ConnectedEmailAccounts.Select(a => a.Email).Where(e => !string.IsNullOrEmpty(e)))
            {
                var rows = await Task.Run(() => _emails.GetEmailsForLocalFolderAsync(account, "inbox", int.MaxValue));
                var perType = new Dictionary<string, (int Total, int Unread)>(StringComparer.OrdinalIgnoreCase);
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in rows)
                {
                    var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The list hides archived mail everywhere but Archive, so the counts do too.
                    foreach (var t in e.IsArchived ? Array.Empty<string>() : DefaultAllMailInboxTypes)
                        if (MainUIViewModel.BelongsToInboxScope(e, t)) keys.Add(t);
                    foreach (var role in Tokens(e.FolderRole).Where(r => !StandardFolderRoles.Contains(r)))
                    {
                        paths.Add(role);
                        if (!e.IsArchived) keys.Add(role);
                    }
                    if (e.IsArchived) keys.Add("Archive");
                    else
                    {
                        if (e.IsFlagged) keys.Add("Starred");
                        foreach (var label in e.LabelList) keys.Add(label);
                        foreach (var t in Tokens(e.InboxType).Where(t => GmailCategoryInboxTypes.Contains(t, StringComparer.OrdinalIgnoreCase)))
                            keys.Add(t);
                    }
                    foreach (var key in keys)
                    {
                        perType.TryGetValue(key, out var c);
                        perType[key] = (c.Total + 1, c.Unread + (e.IsRead ? 0 : 1));
                    }
                }
                counts[account] = perType;
                folders[account] = paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            }
            _counts = counts;
            _folderPaths = folders;
            IsCountsLoaded = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[네비게이터] 개수 재계산 실패");
        }
        CountsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static IEnumerable<string> Tokens(string? csv)
        => (csv ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private (int Total, int Unread) CountOf(string inboxType, string? account)
    {
        var snapshot = _counts;
        IEnumerable<Dictionary<string, (int Total, int Unread)>> scopes = string.IsNullOrEmpty(account)
            ? snapshot.Values
            : snapshot.TryGetValue(account!, out var one) ? new[] { one } : Array.Empty<Dictionary<string, (int Total, int Unread)>>();
        int total = 0, unread = 0;
        foreach (var scope in scopes)
        {
            if (!scope.TryGetValue(inboxType ?? string.Empty, out var c)) continue;
            total += c.Total;
            unread += c.Unread;
        }
        return (total, unread);
    }

    /// <summary>Unread mail in the box; no account means all accounts.</summary>
    public int GetCount(string inboxType, string? account = null) => CountOf(inboxType, account).Unread;

    /// <summary>The number on the box's badge: its unread mail.</summary>
    public int BadgeCount(string inboxType, string? account = null) => GetCount(inboxType, account);

    /// <summary>All mail in the box; no account means all accounts.</summary>
    public int EmailCount(string inboxType, string? account = null) => CountOf(inboxType, account).Total;

    // ── boxes, folders and labels ─────────────────────────────────────

    public IReadOnlyList<InboxInfo> NormalInboxInfos(string account)
        => DefaultAllMailInboxTypes.Select(t => new InboxInfo(t, InboxTypeDisplayName(t))).ToList();

    /// <summary>The Gmail inbox categories that hold mail in the account.</summary>
    public IReadOnlyList<InboxInfo> CategoryInboxInfos(string account)
        => GmailCategoryInboxTypes.Where(t => EmailCount(t, account) > 0)
            .Select(t => new InboxInfo(t, InboxTypeDisplayName(t))).ToList();

    /// <summary>The account's own (IMAP) folders as a tree. Gmail's labels come from <see cref="CustomLabelTree"/>.</summary>
    public IReadOnlyList<InboxFolderNode> InboxFolderTree(string account)
    {
        if (IsGoogle(account)) return Array.Empty<InboxFolderNode>();
        IEnumerable<string> paths = _folderPaths.TryGetValue(account, out var found) ? found : Array.Empty<string>();
        lock (_labelsLock)
            if (_imapFolders.TryGetValue(account, out var listed)) paths = paths.Union(listed, StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        return BuildTree(paths);
    }

    public IReadOnlyList<InboxFolderNode> CustomLabelTree(string account) => BuildTree(CustomLabels(account));

    /// <summary>The account's user labels (Gmail) or categories (Outlook) as the server last listed them.</summary>
    public IReadOnlyList<string> CustomLabels(string account)
    {
        lock (_labelsLock)
            return _customLabels.TryGetValue(account ?? string.Empty, out var labels) ? labels : Array.Empty<string>();
    }

    public async Task RefreshGmailLabelsAsync(string email, GmailLabelApiClient labels, AccessTokenManager tokens)
    {
        string? token = await tokens.GetAccessTokenAsync(email);
        if (string.IsNullOrEmpty(token)) return;
        var fetched = await labels.FetchLabelsAsync(token);
        var names = fetched.Where(l => string.Equals(l.Type, "user", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        StoreLabels(email, names);
    }

    public async Task RefreshOutlookCategoriesAsync(string email, GraphCategoryApiClient categories, AccessTokenManager tokens)
    {
        string? token = await tokens.GetGraphAccessTokenAsync(email);
        if (string.IsNullOrEmpty(token)) return;
        var fetched = await categories.FetchMasterCategoriesAsync(token);
        // A failed listing (null) keeps the last list.
        if (fetched == null) return;
        StoreLabels(email, fetched.Select(c => c.DisplayName).ToList());
    }

    /// <summary>Lists the account's own IMAP folders on its server: neither the inbox nor a special-use or special-named folder.</summary>
    public async Task RefreshImapFoldersAsync(string email)
    {
        List<string>? names = null;
        await MailConnections.WithSessionTransientRetryAsync(email, async session =>
        {
            var listing = await SpecialFolderPathResolver.CollectAllAsync(ImapNamespaces.PersonalRoot(session.Client), default);
            names = listing.Folders?
                .Where(f => !f.Attributes.HasFlag(FolderAttributes.NoSelect) && !f.Attributes.HasFlag(FolderAttributes.Archive)
                            && !string.Equals(f.FullName, "INBOX", StringComparison.OrdinalIgnoreCase) && FolderRoleMapper.FromMailFolder(f) == Mail.FolderClassification.FolderRoles.Inbox)
                .Select(f => f.FullName.Replace(f.DirectorySeparator, '/')).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        });
        if (names != null) StoreLabels(email, names, _imapFolders);
    }

    private void StoreLabels(string email, IReadOnlyList<string> names, Dictionary<string, IReadOnlyList<string>>? into = null)
    {
        into ??= _customLabels;
        bool changed;
        lock (_labelsLock)
        {
            changed = !into.TryGetValue(email, out var old) || !old.SequenceEqual(names, StringComparer.Ordinal);
            into[email] = names;
        }
        if (changed) CountsChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool IsGoogle(string account)
    {
        var user = _allAccounts.FirstOrDefault(a => string.Equals(a.Email, account, StringComparison.OrdinalIgnoreCase));
        return SidebarViewModel.LabelSourceFor(user?.Provider, account) == "google";
    }

    /// <summary>"A/B/C" paths as a tree; a parent that is no path of its own still gets a node.</summary>
    private static IReadOnlyList<InboxFolderNode> BuildTree(IEnumerable<string> paths)
    {
        var roots = new List<InboxFolderNode>();
        var byPath = new Dictionary<string, InboxFolderNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            InboxFolderNode? parent = null;
            for (int i = 0; i < parts.Length; i++)
            {
                var full = string.Join("/", parts.Take(i + 1));
                if (!byPath.TryGetValue(full, out var node))
                {
                    node = new InboxFolderNode { Name = parts[i], FullPath = full, Depth = i };
                    byPath[full] = node;
                    (parent?.Children ?? roots).Add(node);
                }
                parent = node;
            }
        }
        return roots;
    }

    // ── names ──────────────────────────────────────────────────────────

    /// <summary>The localized name of a standard box; a label or folder shows its own name.</summary>
    public static string InboxTypeDisplayName(string? inboxType)
    {
        var t = (inboxType ?? string.Empty).Trim();
        return t.ToLowerInvariant() switch
        {
            "" or "received" or "inbox" => SidebarLoc.L("inbox.received"),
            "important" => SidebarLoc.L("inbox.important"),
            "sent" => SidebarLoc.L("inbox.sent"),
            "draft" or "drafts" => SidebarLoc.L("inbox.draft"),
            "spam" => SidebarLoc.L("inbox.spam"),
            "trash" => SidebarLoc.L("inbox.trash"),
            "archive" => SidebarLoc.L("inbox.archive"),
            "starred" => SidebarLoc.L("inbox.starred"),
            "all mail" => SidebarLoc.L("inbox.allMail"),
            _ => t
        };
    }

    /// <summary>The folder role the store keeps for a box; labels and folder paths pass through.</summary>
    public static string InboxTypeToFolderRole(string inboxType)
        => (inboxType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "received" or "inbox" => "inbox",
            "important" => "important",
            "sent" => "sent",
            "draft" or "drafts" => "draft",
            "spam" => "spam",
            "trash" => "trash",
            "archive" => "archive",
            "starred" => "starred",
            "all mail" or "all_mail" => "all_mail",
            _ => inboxType ?? string.Empty
        };

    /// <summary>The box for a folder role; unknown roles (folders, labels) pass through.</summary>
    public static string FolderRoleToInboxType(string role)
        => (role ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "inbox" or "received" => "Received",
            "important" => "Important",
            "sent" => "Sent",
            "draft" or "drafts" => "Draft",
            "spam" => "Spam",
            "trash" => "Trash",
            "archive" => "Archive",
            "starred" => "Starred",
            "all_mail" or "all mail" => "All Mail",
            _ => role ?? string.Empty
        };
}
