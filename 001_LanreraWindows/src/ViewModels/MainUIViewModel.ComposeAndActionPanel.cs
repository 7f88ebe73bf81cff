/*
 * Manages the compose-account choice, the predicates that depend on the selected mailbox, archive
 * date folding, and the routing of keyboard and toolbar actions to mail targets. RequestCompose
 * either reports the single usable account through ComposeAccountConfirmed or opens a picker. The
 * picker's select, confirm and cancel steps share the open flag, the current selection and the
 * choice list. The mailbox predicates are all derived from Navigator.SelectedInboxType, and
 * ApplyMailboxScopeChanged resets the fold and re-raises them whenever that scope changes. Action
 * requests collect targets through ActionTargets, do nothing on trash/spam where the action
 * doesn't apply, and then raise panel events or run bulk mail tasks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using CoreUI = Lanrera.Windows;   // escape hatch for types our namespace shadows
using Lanrera.Windows.Insights;   // InsightLocalizer (bare) for toast strings
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.Views.Tour;

#nullable enable
namespace Lanrera.Windows.ViewModels
{
    public partial class MainUIViewModel : ObservableObject, IDisposable, IMailCellHost, ILogoutResettable
    {
        public System.Collections.ObjectModel.ObservableCollection<Lanrera.Windows.AiProposal.Models.AiProposal> Proposals => _proposals.Proposals;

        /// <summary>
        /// Key for saving scroll position per account and mailbox; with no selected account the
        /// account part is "*", so an unscoped archive view gives "*|archive".
        /// </summary>
        public string ScrollStateKey =>
            (string.IsNullOrEmpty(Navigator.SelectedEmailAccount) ? "*" : Navigator.SelectedEmailAccount)
            + "|" + Navigator.SelectedInboxType;

        /// <summary>
        /// Falls back to the signed-in user when no account is selected, so compose still has a
        /// sender in the all-accounts view.
        /// </summary>
        public string? ComposeDefaultAccount =>
            !string.IsNullOrEmpty(Navigator.SelectedEmailAccount)
                ? Navigator.SelectedEmailAccount
                : _session.CurrentUserEmail;

        /// <summary>
        /// The picker's OK stays disabled until SelectComposeAccount has stored a non-empty
        /// selection.
        /// </summary>
        public bool CanConfirmComposeAccount => !string.IsNullOrEmpty(ComposeAccountPickerSelection);
        public string ComposeAccountPickerTitle => InsightLocalizer.L("compose.selectAccount");
        public string ComposeAccountPickerCancelLabel => InsightLocalizer.L("common.cancel");
        public string ComposeAccountPickerConfirmLabel => InsightLocalizer.L("common.ok");

        /// <summary>
        /// Raised with the chosen address either directly from RequestCompose when only one account
        /// qualifies, or from ConfirmComposeAccount after the picker closes.
        /// </summary>
        public event Action<string>? ComposeAccountConfirmed;
        public IRelayCommand<string> SelectComposeAccountCommand { get; }
        public IRelayCommand ConfirmComposeAccountCommand { get; }
        public IRelayCommand CancelComposeAccountPickerCommand { get; }

        /// <summary>
        /// With a single connected account compose proceeds directly with it;
        /// with several, the account picker opens for an explicit choice.
        /// </summary>
        public void RequestCompose()
        {
            // Accounts with an empty address are dropped, so they are neither counted nor offered;
            // with none left, compose does nothing and no picker opens.
            var choices = Navigator.ConnectedEmailAccounts
                .Where(a => !string.IsNullOrEmpty(a.Email))
                .ToList();
            if (choices.Count == 0)
            {
                return;
            }

            if (choices.Count == 1)
            {
                ComposeAccountConfirmed?.Invoke(choices[0].Email);
                return;
            }

            // The selection is cleared before opening, so the confirm button starts disabled and a
            // choice from an earlier session can't be confirmed by accident.
            ComposeAccountChoices = choices
                .Select(a => new ComposeAccountChoice(a.Email, ProviderOf(a.Provider)))
                .ToList();
            ComposeAccountPickerSelection = null;
            IsComposeAccountPickerOpen = true;
        }

        public void SelectComposeAccount(string? email)
        {
            if (!IsComposeAccountPickerOpen || string.IsNullOrEmpty(email))
            {
                return;
            }

            var choice = ComposeAccountChoices.FirstOrDefault(
                c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
            if (choice is null)
            {
                return;
            }

            ComposeAccountPickerSelection = choice.Email;
        }

        public void ConfirmComposeAccount(string? email = null)
        {
            // A passed address, as from a double-click on a row, is selected first; confirmation
            // then still requires an open picker and a non-empty selection.
            if (!string.IsNullOrEmpty(email))
            {
                SelectComposeAccount(email);
            }

            if (!IsComposeAccountPickerOpen ||
                ComposeAccountPickerSelection is not { Length: > 0 } selected)
            {
                return;
            }

            // The picker state is cleared before the event fires; the address was already captured
            // in selected, so handlers see a closed picker and receive the right account.
            CloseComposeAccountPicker();
            ComposeAccountConfirmed?.Invoke(selected);
        }

        /// <summary>
        /// Cancel only closes the picker; ComposeAccountConfirmed is not raised.
        /// </summary>
        public void CancelComposeAccountPicker() => CloseComposeAccountPicker();

        private void CloseComposeAccountPicker()
        {
            IsComposeAccountPickerOpen = false;
            ComposeAccountPickerSelection = null;
            ComposeAccountChoices = Array.Empty<ComposeAccountChoice>();
        }

        /// <summary>
        /// Trims and lowercases before matching, so " Outlook " maps to Microsoft; any unrecognised
        /// value, including null or empty, maps to Google.
        /// </summary>
        internal static ComposeAccountProvider ProviderOf(string? provider)
            => (provider ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "outlook" or "microsoft" => ComposeAccountProvider.Microsoft,
                "custom" => ComposeAccountProvider.Custom,
                _ => ComposeAccountProvider.Google,
            };

        /// <summary>
        /// Accounts the current view covers: the selected account, else every
        /// connected account, else the signed-in user.
        /// </summary>
        private IReadOnlyList<string> ScopeAccounts()
        {
            // A selected account narrows the scope to that one address. Otherwise every connected
            // account with a non-empty address is used, then the signed-in user; the result is
            // empty if none of these exist.
            var scope = Navigator.SelectedEmailAccount;
            if (!string.IsNullOrEmpty(scope))
            {
                return new[] { scope };
            }

            var all = Navigator.ConnectedEmailAccounts
                .Select(a => a.Email)
                .Where(e => !string.IsNullOrEmpty(e))
                .ToList();
            if (all.Count == 0)
            {
                var current = _session.CurrentUserEmail;
                if (!string.IsNullOrEmpty(current))
                {
                    all.Add(current);
                }
            }
            return all;
        }

        /// <summary>Open a reusable action-panel form for the first mail target.</summary>
        public event System.Action<MailActionPanel, IMailRow>? ActionPanelRequested;

        /// <summary>
        /// Carries every target of an action-panel request.
        /// </summary>
        public event Action<MailActionPanel, IReadOnlyList<IMailRow>>? ActionPanelTargetsRequested;

        /// <summary>True while the list shows the trash or spam mailbox — the
        /// mailboxes restore / delete-forever actions apply to.</summary>
        public bool IsRestorableInbox
        {
            get
            {
                // Substring test after lowercasing, so any mailbox type whose name contains
                // "trash" or "spam" in any casing counts as restorable.
                var t = (Navigator.SelectedInboxType ?? string.Empty).ToLowerInvariant();
                return t.Contains("trash") || t.Contains("spam");
            }
        }

        /// <summary>True while the list shows the spam mailbox.</summary>
        private bool IsSpamInbox =>
            (Navigator.SelectedInboxType ?? string.Empty).ToLowerInvariant().Contains("spam");

        /// <summary>Exact active-mailbox match for the date-fold toggle. This is
        /// deliberately not the looser Contains("archive") check.</summary>
        public bool IsArchiveView => string.Equals(
            Navigator.SelectedInboxType ?? string.Empty,
            "archive",
            StringComparison.OrdinalIgnoreCase);

        /// <summary>Toolbar switch between the delete/archive and the restore/delete-forever groups.</summary>
        public bool IsTrashView =>
            (Navigator.SelectedInboxType ?? string.Empty).ToLowerInvariant().Contains("trash");

        /// <summary>Toolbar-visibility predicate: the inclusive "any archive
        /// mailbox" test, looser than <see cref="IsArchiveView"/>'s exact match.</summary>
        public bool IsArchiveToolbarMode =>
            (Navigator.SelectedInboxType ?? string.Empty).ToLowerInvariant().Contains("archive");

        /// <summary>
        /// Outside the exact archive view every section reports expanded. Inside it, only dates
        /// stored in ExpandedArchiveDates do, compared by calendar date so the time of day is
        /// ignored.
        /// </summary>
        public bool IsArchiveSectionExpanded(DateTime sectionDate) =>
            !IsArchiveView || ExpandedArchiveDates.Contains(sectionDate.Date);

        /// <summary>Expand or collapse one archive date. Does not touch pane
        /// selection or focus.</summary>
        public void ToggleArchiveSection(System.DateTime sectionDate)
        {
            if (!IsArchiveView)
            {
                return;
            }
            // Keys are normalised to midnight so every message from one day toggles the same
            // entry. A failed Remove means the date was collapsed, so it is added instead.
            var key = sectionDate.Date;
            if (!ExpandedArchiveDates.Remove(key))
            {
                ExpandedArchiveDates.Add(key);
            }
            // Bumping the revision is how observers learn the fold changed, since the set itself
            // raises no notification here.
            ArchiveFoldRevision++;
        }

        /// <summary>Collapse every archive date; the revision is bumped only
        /// when something was expanded.</summary>
        private void ResetArchiveFold()
        {
            // Skipping the bump when nothing is expanded avoids a needless re-render on every
            // scope change.
            if (ExpandedArchiveDates.Count == 0)
            {
                return;
            }
            ExpandedArchiveDates.Clear();
            ArchiveFoldRevision++;
        }

        /// <summary>Refreshes everything that depends on the selected mailbox
        /// and account.</summary>
        private void ApplyMailboxScopeChanged()
        {
            // The fold is reset first so expanded dates from one archive view don't carry over
            // into another account or mailbox. The trash count refresh is started without being
            // awaited.
            ResetArchiveFold();
            OnPropertyChanged(nameof(IsRestorableInbox));
            OnPropertyChanged(nameof(IsArchiveView));
            OnPropertyChanged(nameof(IsTrashView));
            OnPropertyChanged(nameof(IsArchiveToolbarMode));
            OnPropertyChanged(nameof(ListHeaderSummary));
            OnPropertyChanged(nameof(ShowMailboxChips));
            OnPropertyChanged(nameof(ScrollStateKey));
            OnPropertyChanged(nameof(ComposeDefaultAccount));
            RefreshTrashCountAsync();
        }

        /// <summary>
        /// Raise the shared action form for the currently selected email (what the
        /// reading pane is showing). No-op on the trash/spam mailboxes, where the
        /// form's actions don't apply. The host subscribes and routes it.
        /// </summary>
        public void RequestActionPanel(MailActionPanel kind)
        {
            // Trash and spam get no action panel, because its actions don't apply there.
            if (IsRestorableInbox) return;
            RaiseActionPanel(kind, ActionTargets(MailActionFallback.Focused));
        }

        /// <summary>
        /// Prefers the selected row, otherwise the first row not awaiting removal; null when the
        /// list is empty or every row is pending removal.
        /// </summary>
        public Lanrera.Windows.Models.EmailEntity? KeyboardActionTarget =>
            SelectedEmail ?? Emails.FirstOrDefault(e => !IsPendingRemoval(e));

        public void RequestKeyboardActionPanel(MailActionPanel kind)
        {
            if (IsRestorableInbox) return;
            // Whether any rows are checked is read now, before the async path runs, so later check
            // changes can't alter which targets this request uses.
            _ = RequestKeyboardActionPanelAsync(
                kind,
                ActionTargets(MailActionFallback.KeyboardSelection),
                _checkedIds.Count > 0);
        }

        private async Task RequestKeyboardActionPanelAsync(
            MailActionPanel kind,
            IReadOnlyList<EmailEntity> targets,
            bool hasChecks)
        {
            // Only for the label panel with nothing checked and exactly one keyboard target: if
            // the focused row differs from that target and the target's account (or the selected
            // account when it has none) passes IsCategoryAccountAsync, the focused rows are
            // labelled instead.
            if (kind == MailActionPanel.Label && !hasChecks && targets is { Count: 1 })
            {
                var target = targets[0];
                var focused = ActionTargets(MailActionFallback.Focused);
                var useFocused = focused.Count > 0 && !ReferenceEquals(focused[0], target);
                if (useFocused)
                {
                    useFocused = await IsCategoryAccountAsync(target.AccountEmail ?? Navigator.SelectedEmailAccount);
                }
                if (useFocused)
                {
                    targets = focused;
                }
            }
            RaiseActionPanel(kind, targets);
        }

        private void RaiseActionPanel(MailActionPanel kind, IReadOnlyList<EmailEntity> targets)
        {
            // Tour demo emails are filtered out; if only demo rows remain, neither event is
            // raised. The full target list is raised first, then the first row alone for
            // single-target handlers.
            var rows = new List<IMailRow>(targets.Count);
            foreach (var email in targets)
            {
                if (!IsTourDemoEmail(email))
                {
                    rows.Add(email);
                }
            }
            if (rows.Count == 0)
            {
                return;
            }
            ActionPanelTargetsRequested?.Invoke(kind, rows);
            ActionPanelRequested?.Invoke(kind, rows[0]);
        }

        public IAsyncRelayCommand ArchiveToggleKeyboardCommand { get; }
        public IAsyncRelayCommand MarkSeenKeyboardCommand { get; }

        /// <summary>
        /// Keyboard archive uses the keyboard-selection fallback, unlike the toolbar variant below,
        /// and does nothing on trash/spam.
        /// </summary>
        private Task ArchiveToggleKeyboardAsync()
        {
            return !IsRestorableInbox
                ? ArchiveTargetsAsync(ActionTargets(MailActionFallback.KeyboardSelection))
                : Task.CompletedTask;
        }

        private Task MarkSeenKeyboardAsync()
        {
            return !IsRestorableInbox
                ? MarkSeenManyAsync(ActionTargets(MailActionFallback.KeyboardSelection))
                : Task.CompletedTask;
        }

        public void EnsureKeyboardSelection(bool fromMouseInteraction)
        {
            // Order of preference: a hovered row when triggered by the mouse, then a selection
            // still in the list, then any hovered row, then the first row. The row taken from
            // Emails at the matched index is assigned, so SelectedEmail holds the list's current
            // instance rather than the hovered object.
            if (fromMouseInteraction && HoveredEmail is { } hovered && IndexOfRow(hovered) is int hoveredIndex)
            {
                SelectedEmail = Emails[hoveredIndex];
                return;
            }

            if (SelectedEmail is { } selected && IndexOfRow(selected) is not null)
            {
                return;
            }

            if (HoveredEmail is { } fallback && IndexOfRow(fallback) is int fallbackIndex)
            {
                SelectedEmail = Emails[fallbackIndex];
                return;
            }

            var first = Emails.FirstOrDefault();
            if (first is not null)
            {
                SelectedEmail = first;
            }
        }

        /// <summary>
        /// Matches by MailKey with an ordinal comparison in a linear scan; a row with an empty key
        /// never matches and yields null.
        /// </summary>
        private int? IndexOfRow(EmailEntity row)
        {
            var key = MailKey(row);
            if (key.Length == 0)
            {
                return null;
            }
            for (var i = 0; i < Emails.Count; i++)
            {
                if (string.Equals(MailKey(Emails[i]), key, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return null;
        }

        public void OpenSelectedInWorkspace()
        {
            // Assigns the selection as a side effect when nothing is selected, skipping rows
            // awaiting removal, so the opened email is also the highlighted one.
            SelectedEmail ??= Emails.FirstOrDefault(e => !IsPendingRemoval(e));
            var target = SelectedEmail;
            if (target is null)
            {
                return;
            }
            // If no AppStateViewModel is registered, nothing opens.
            AppServices.Get<AppStateViewModel>()?.OpenEmailDetail(target, "keyboard");
        }

        public event System.Action? SearchFocusRequested;

        public void RequestSearchFocus() => SearchFocusRequested?.Invoke();

        /// <summary>
        /// While the main-UI tour is visible, keyboard shortcuts are meant to be held back.
        /// </summary>
        public bool IsTourBlockingKeys => TourManager.Shared.MainUI.IsVisible;

        public IAsyncRelayCommand RefreshCommand { get; }
        public IRelayCommand<EmailEntity> SelectEmailCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ToggleReadCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ToggleFlagCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ArchiveCommand { get; }
        public IAsyncRelayCommand<EmailEntity> TrashCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ReplyCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ReplyAllCommand { get; }
        public IAsyncRelayCommand<EmailEntity> ForwardCommand { get; }
        public IRelayCommand ComposeCommand { get; }
        public IAsyncRelayCommand LoadMoreCommand { get; }
        public IAsyncRelayCommand<string?> SearchCommand { get; }
        public IRelayCommand<string?> SelectRecentSearchCommand { get; }
        public IAsyncRelayCommand SyncNowCommand { get; }
        public IAsyncRelayCommand SubmitSearchCommand { get; }
        public IRelayCommand ExitSearchResultsCommand { get; }
        public IRelayCommand<bool> MoveRecentSearchCommand { get; }
        public IRelayCommand<string> RemoveRecentSearchCommand { get; }
        public IRelayCommand ClearRecentSearchesCommand { get; }
        public IRelayCommand ToggleThreadCollapseCommand { get; }
        public IAsyncRelayCommand UndoArchiveCommand { get; }
        public IAsyncRelayCommand<EmailEntity> RestoreCommand { get; }
        public IAsyncRelayCommand<EmailEntity> DeleteForeverCommand { get; }
        public IAsyncRelayCommand EmptyTrashCommand { get; }
        public IAsyncRelayCommand<EmailEntity> UnarchiveCommand { get; }

        public IAsyncRelayCommand MarkSeenTargetCommand { get; }

        /// <summary>Delete the focused targets: forever on the trash/spam
        /// mailboxes, otherwise to the trash.</summary>
        private Task DeleteTargetsAsync()
        {
            // Uses the focused fallback; with no targets nothing runs. On trash/spam the deletion
            // is permanent, elsewhere it moves the targets to the trash.
            var targets = ActionTargets(MailActionFallback.Focused);
            if (targets.Count == 0)
            {
                return Task.CompletedTask;
            }

            return IsRestorableInbox
                ? DeleteForeverManyAsync(targets)
                : TrashManyAsync(targets);
        }

        private Task RestoreTargetsAsync()
        {
            // Restore only makes sense from trash or spam, so it is a no-op in every other
            // mailbox.
            if (!IsRestorableInbox)
            {
                return Task.CompletedTask;
            }

            var targets = ActionTargets(MailActionFallback.Focused);
            return targets.Count == 0
                ? Task.CompletedTask
                : RestoreManyAsync(targets);
        }

        private Task ArchiveTargetAsync()
        {
            return !IsRestorableInbox
                ? ArchiveTargetsAsync(ActionTargets(MailActionFallback.Focused))
                : Task.CompletedTask;
        }

        /// <summary>
        /// Toolbar mark-seen uses the focused fallback, while the keyboard variant above uses the
        /// keyboard selection; both are no-ops on trash/spam.
        /// </summary>
        private Task MarkSeenTargetAsync()
        {
            return !IsRestorableInbox
                ? MarkSeenManyAsync(ActionTargets(MailActionFallback.Focused))
                : Task.CompletedTask;
        }
    }
}
