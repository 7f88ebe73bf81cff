/*
 * Property-change handlers for the main mail view model, together with shared constants and small
 * nested types. Most handlers raise change notifications for dependent computed properties and
 * refresh the action toolbar. The search handlers reload the list when search text is present. The
 * selection handler decides whether the newly selected mail should be marked read after viewing,
 * and cancels any pending mark for the previous selection.
 */
#nullable enable
using System.Collections.Generic;
using System.Reflection;
using Lanrera.Windows.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Models;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
{
    private static readonly TimeSpan ReloadDebounceWindow  = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReloadMaxWait          = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan ReloadSlowWindow       = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan ReloadMaxWaitInitialSync = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Built once through reflection: public instance properties that have a getter and a public
    /// setter. Identity and key names, Body, AiDataEntries and any property marked NotMapped are
    /// left out.
    /// </summary>
    private static readonly PropertyInfo[] PatchableRowProperties =
        typeof(EmailEntity)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetSetMethod() != null
                        && p.Name is not ("Id" or "AccountEmail" or "Timestamp" or "ThreadID" or "Body" or "AiDataEntries")
                        && !Attribute.IsDefined(p, typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute)))
            .ToArray();

    private static readonly string[] StandardInboxTypes =
        { "Important", "Received", "Sent", "Draft", "Trash", "Spam", "Archive", "All Mail" };

    /// <summary>
    /// A shared empty set with an ordinal comparer, so callers can get an empty result without
    /// allocating a new set.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> EmptyIdSet =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

    private static readonly ThreadBuilder _threadBuilder = new();

    internal static readonly TimeSpan SearchAssociationTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SelfEchoTtl           = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ArrivalBatchDelay     = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ArrivalHighlightTtl   = TimeSpan.FromMinutes(10);

    partial void OnSelectedEmailChanged(EmailEntity? value)
    {
        // These notifications run before any early return, so the toolbar stays in step even while
        // a selection is being restored.
        OnPropertyChanged(nameof(ActionTargetEmail));
        NotifyActionToolbarChanged();
        if (_restoringSelection)
            return;

        // Selection is compared by mail key rather than by reference. A different object with the
        // same key counts as the same selection and skips every side effect below. The stored key
        // is updated before that return.
        var sameSelection = value != null && string.Equals(MailKey(value), _lastSelectionId, StringComparison.Ordinal);
        _lastSelectionId = KeyOrNull(value);
        if (sameSelection)
            return;

        // A mark-read still pending from the previous selection is dropped before anything else
        // can schedule a new one.
        _markReadCts?.Cancel();
        _markReadCts = null;

        // Picking a mail while the list pane has focus ends any reading-pane handoff.
        if (value != null && FocusedPane == KeyboardPane.MailList)
            ReadingSelectedMailKey = null;

        if (_suppressSelectionSideEffects)
            return;

        if (value != null)
        {
            // Viewing a mail removes its arrival highlight and resets the new-mail counter.
            RecentlyArrivedEmailIds.Remove(value.Id);
            ResetNewEmailCount();
        }

        if (value == null || value.IsRead)
            return;
        if (!GeneralSettingsViewModel.AutoMarkAsReadInPreviewSetting)
            return;
        // A folder role of " Draft " normalises to "draft". Such a mail with Uid 0 is never
        // scheduled for marking read.
        if ((value.FolderRole ?? string.Empty).Trim().ToLowerInvariant() == "draft" && value.Uid <= 0)
            return;

        ScheduleMarkReadOnView(value);
    }

    partial void OnHoveredEmailChanged(EmailEntity? value)
    {
        OnPropertyChanged(nameof(ActionTargetEmail));
        OnPropertyChanged(nameof(HoveredMailKey));
        NotifyActionToolbarChanged();
    }

    partial void OnFocusedPaneChanged(KeyboardPane value)
    {
        // Entering the reading pane: the mail currently shown becomes the working target.
        if (value == KeyboardPane.ReadingPane)
        {
            // Falls back to the first listed mail when nothing is selected. This gives null if the
            // list is empty.
            ReadingSelectedMailKey = KeyOrNull(SelectedEmail ?? Emails.FirstOrDefault());
        }
        // Going back to the list ends the handoff.
        else if (value == KeyboardPane.MailList)
        {
            ReadingSelectedMailKey = null;
        }
        // Every pane other than the reading pane clears the entered flag, including panes that are
        // neither of the two above.
        if (value != KeyboardPane.ReadingPane)
        {
            IsReadingPageEntered = false;
        }
    }

    partial void OnIsNavigatorOpenChanged(bool value)
    {
        // Persists the new open state along with the current auto-collapse flag, and does nothing
        // when no navigator state store is set.
        _navigatorState?.Save(value, _navigatorWasAutoCollapsed);
    }

    partial void OnReadingSelectedMailKeyChanged(string? value)
    {
        OnPropertyChanged(nameof(ReadingSelectedEmailId));
        NotifyActionToolbarChanged();
    }

    partial void OnTotalCountChanged(int value)
    {
        OnPropertyChanged(nameof(ListHeaderSummary));
    }

    partial void OnSearchScopeChanged(EmailSearchScope value)
    {
        OnPropertyChanged(nameof(ListHeaderSummary));
        OnPropertyChanged(nameof(ShowMailboxChips));
        // A scope change with a blank search box only updates the header and does not reload.
        if (!string.IsNullOrWhiteSpace(SearchText))
            ReloadEmailsDetached(nameof(OnSearchScopeChanged));
    }

    partial void OnSearchFieldsChanged(EmailFilterManager.SearchFields value)
    {
        OnPropertyChanged(nameof(SearchFieldsLabel));
        OnPropertyChanged(nameof(SearchInSubject));
        OnPropertyChanged(nameof(SearchInAuthor));
        OnPropertyChanged(nameof(SearchInBody));
        if (!string.IsNullOrWhiteSpace(SearchText))
            ReloadEmailsDetached(nameof(OnSearchFieldsChanged));
    }

    partial void OnIsShowingSearchResultsChanged(bool value)
    {
        OnPropertyChanged(nameof(ListHeaderSummary));
        OnPropertyChanged(nameof(ShowMailboxChips));
    }

    partial void OnHasLoadErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowLoadErrorState));
    }

    partial void OnComposeAccountPickerSelectionChanged(string? value)
    {
        foreach (var choice in ComposeAccountChoices)
        {
            choice.IsSelected = string.Equals(choice.Email, value, StringComparison.OrdinalIgnoreCase);
        }
        OnPropertyChanged(nameof(CanConfirmComposeAccount));
        // The command is told to requery because its can-execute result depends on the selection
        // just made.
        ConfirmComposeAccountCommand.NotifyCanExecuteChanged();
    }

    public sealed partial class ComposeAccountChoice : ObservableObject
    {
        /// <summary>
        /// The toolkit generates the public IsSelected property with change notification from this
        /// field.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        public string Email { get; }

        public ComposeAccountProvider Provider { get; }

        public ComposeAccountChoice(string email, ComposeAccountProvider provider)
        {
            Email = email;
            Provider = provider;
        }
    }

    /// <summary>
    /// Holds a mail's folder role, inbox, archived flag and list index as they were before a local
    /// move.
    /// </summary>
    private sealed record LocalMoveSnapshot(
        EmailEntity Mail,
        string Account,
        string PrevRole,
        string PrevInbox,
        bool PrevArchived,
        int Index);

    /// <summary>
    /// Combines a representative snapshot with its grouped mails, the folded entries that each keep
    /// their own placement, and the deletion descriptors that go with them.
    /// </summary>
    private sealed record RestoreUnit(
        LocalMoveSnapshot Rep,
        List<EmailEntity> Group,
        List<(EmailEntity Mail, string Role, string Inbox, bool IsArchived)> Folded,
        EmailOperationsManager.MailDeletionDescriptor[] Descriptors);
}
