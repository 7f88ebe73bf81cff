/*
 * Handles the compose screen's UI events: toggles that open sections and popups, recipient chips,
 * the AI draft prompt, the business card list, and one confirm overlay used for both exit and
 * reset. Most handlers read an id, address or prompt from the sender's Tag, or a row from its
 * DataContext, and pass it to the view model _vm; they do nothing when _vm is null. The
 * _confirmKind field records which confirm is on screen: ShowConfirm sets it, HideConfirm clears
 * it to None, and the button handlers read it before hiding so they know which action to run.
 * Closing goes through RequestClose, which either closes at once or asks first, and ends by
 * raising CloseRequested.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Compose;

namespace Lanrera.Avalonia.Views.MainUI.Compose
{
    public partial class ComposeView : UserControl
    {
        /// <summary>
        /// IsChecked is a nullable bool, so only true opens the section; false and null both close
        /// it.
        /// </summary>
        private void OnExtraFieldsToggled(object? sender, RoutedEventArgs e) { SetOpen(ExtraFields, ExtraFieldsToggle.IsChecked == true); }

        private void OnAttachToggled(object? sender, RoutedEventArgs e) { SetOpen(AttachBody, AttachToggle.IsChecked == true); }

        private void OnCardToggled(object? sender, RoutedEventArgs e) { SetOpen(CardBody, CardToggle.IsChecked == true); }

        private void OnAccountToggleClick(object? sender, RoutedEventArgs e) { AccountPopup.IsOpen = AccountToggle.IsChecked == true; }

        /// <summary>
        /// Closing the popup by any route unchecks the toggle, so the toggle and popup stay in
        /// step.
        /// </summary>
        private void OnAccountPopupClosed(object? sender, EventArgs e) { AccountToggle.IsChecked = false; }

        private void OnAiDraftToggleClick(object? sender, RoutedEventArgs e) { AiDraftPopup.IsOpen = AiDraftToggle.IsChecked == true; }

        private void OnAiDraftPopupClosed(object? sender, EventArgs e) { AiDraftToggle.IsChecked = false; }

        private void OnPickImages() { PickImagesAsAttachmentsAsync(); }

        /// <summary>
        /// After the prompt about selecting text first, focus returns to the editor content so the
        /// user can make a selection.
        /// </summary>
        private void OnLinkWithoutSelection()
        {
            RichEditorLinkPrompt.InformSelectTextFirst();
            Editor.FocusContent();
        }

        private void OnDismissAiDraft() { _vm?.DismissAIDraft(); }

        private void OnRemoveAttachmentClick(object? sender, RoutedEventArgs e)
        {
            // The attachment comes from the button's DataContext, so the button has to sit inside
            // an item bound to an AttachmentItem.
            if (sender is Control control && control.DataContext is AttachmentItem attachment)
            {
                _vm?.RemoveAttachmentCommand.Execute(attachment);
            }
        }

        private void OnSuggestionClick(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            if (sender is not Control control || control.Tag is not string address) return;
            // Addresses the view model reports as already added are skipped rather than added
            // again.
            if (_vm.IsRecipientAlreadyAdded(address)) return;
            _vm.AddSuggestionToActiveField(address);
        }

        private void OnRemoveRecipientClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Control control && control.Tag is string address)
            {
                _vm?.RemoveRecipientCommand.Execute(address);
            }
        }

        private void OnExpandRecipients(object? sender, RoutedEventArgs e)
        {
            if (_vm is null || sender is not Visual visual) return;
            // The field is chosen by the chips list that contains the clicked control: CcChips
            // gives "cc", BccChips gives "bcc", and anything else, including no ItemsControl
            // ancestor, gives "to".
            var chips = visual.FindAncestorOfType<ItemsControl>();
            if (chips == CcChips) _vm.ExpandRecipients("cc");
            else if (chips == BccChips) _vm.ExpandRecipients("bcc");
            else _vm.ExpandRecipients("to");
        }

        private void OnAccountSelected(object? sender, RoutedEventArgs e)
        {
            // The toggle is unchecked before the Tag is read, so it resets even when the sender
            // carries no id.
            AccountToggle.IsChecked = false;
            if (sender is Control control && control.Tag is string id)
            {
                _vm?.SelectAccountCommand.Execute(id);
            }
        }

        private void OnQuickReplyClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Control control && control.Tag is string prompt)
            {
                _vm?.RequestAIDraftCommand.Execute(prompt);
            }
        }

        /// <summary>
        /// Unlike OnQuickReplyClick, which sends the prompt at once, this puts the prompt in the
        /// box for editing.
        /// </summary>
        private void OnQuickReplyFill(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control control || control.Tag is not string prompt) return;
            AiPromptBox.Text = prompt;
            AiPromptBox.Focus();
            // The caret moves to the end; a 12-character prompt puts it at 12, so typing appends.
            AiPromptBox.CaretIndex = AiPromptBox.Text?.Length ?? 0;
        }

        private void OnAiGenerate(object? sender, RoutedEventArgs e)
        {
            // A prompt of only spaces trims to empty and is ignored, leaving the box and toggle as
            // they were.
            var prompt = AiPromptBox.Text?.Trim();
            if (string.IsNullOrEmpty(prompt)) return;
            _vm?.RequestAIDraftCommand.Execute(prompt);
            AiPromptBox.Text = string.Empty;
            AiDraftToggle.IsChecked = false;
        }

        private void OnAiCancel(object? sender, RoutedEventArgs e)
        {
            AiDraftToggle.IsChecked = false;
        }

        /// <summary>
        /// Rows are rebuilt from the shared card store; each row flags whether it is the default
        /// card and whether it is the card currently inserted in the draft.
        /// </summary>
        private void RebuildCardRows()
        {
            _cardRows.Clear();
            var defaultId = BusinessCardStore.Shared.DefaultCardID;
            var insertedId = _vm?.InsertedBusinessCard?.Id;
            foreach (var card in BusinessCardStore.Shared.Cards)
            {
                var groupLabel = AppCopy.L(card.IsCompany ? "card.company" : "card.personal");
                _cardRows.Add(new CardRowItem(
                    card,
                    groupLabel,
                    defaultId.HasValue && card.Id == defaultId.Value,
                    insertedId.HasValue && card.Id == insertedId.Value,
                    AppCopy.L("card.untitled")));
            }
            // The list is detached and then given a new copy of the rows, so it rebinds to the
            // current content instead of holding _cardRows itself.
            CardList.ItemsSource = null;
            CardList.ItemsSource = _cardRows.ToList();

            // With no cards, the empty label shows in place of the scroller.
            var hasAny = _cardRows.Count > 0;
            CardListScroller.IsVisible = hasAny;
            NoCardsLabel.IsVisible = !hasAny;
        }

        private void OnCardTapped(object? sender, RoutedEventArgs e)
        {
            // Only taps on the row itself count, not ones bubbling up from controls inside it.
            if (!ReferenceEquals(e.Source, sender)) return;
            if (_vm is null || sender is not Control control || control.DataContext is not CardRowItem row) return;
            // Tapping the card already inserted removes it, and tapping any other card inserts it,
            // so a row acts as a toggle.
            if (_vm.IsInsertedCard(row.Id))
            {
                _vm.RemoveBusinessCard();
                return;
            }
            _vm.InsertBusinessCard(row.Id);
        }

        private void OnDeleteCardClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Control control && control.DataContext is CardRowItem row)
            {
                _vm?.DeleteBusinessCard(row.Id);
            }
        }

        private void OnEditCardClick(object? sender, RoutedEventArgs e)
        {
            // Insert the saved card by its id, then refresh the rows once the editor closes.
            BusinessCardEditorSheet.Present(this, id => _vm?.InsertBusinessCard(id), RebuildCardRows);
        }

        private void OnBackClick(object? sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        /// <summary>
        /// Public so the host can ask the screen to close; the same path runs for the back button.
        /// </summary>
        public void RequestClose()
        {
            // A confirm overlay is already on screen: the screen stays open until the
            // user answers it.
            if (_confirmKind != ComposeConfirmKind.None) return;

            try
            {
                // With no view model, a message just sent, or nothing changed, the screen closes
                // without asking. CloseComposeAsync is not awaited, so the close event is raised
                // at once.
                if (_vm is null || _vm.JustSent || !_vm.IsDirty)
                {
                    _vm?.CloseComposeAsync(ComposeCloseDecision.None);
                    RaiseCloseRequested();
                    return;
                }

                // An unsaved draft offers save, discard or cancel.
                ShowConfirm(
                    ComposeConfirmKind.Exit,
                    AppCopy.L("exitAlert.title"),
                    AppCopy.L("exitAlert.message"),
                    primary: AppCopy.L("common.save"),
                    secondary: AppCopy.L("common.discard"),
                    cancel: AppCopy.L("common.cancel"));
            }
            catch
            {
                // Never trap the user on a screen.
                RaiseCloseRequested();
            }
        }

        private void RaiseCloseRequested()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves the draft and then closes. The finally block raises the close event even when
        /// saving throws.
        /// </summary>
        private async Task SaveThenCloseAsync()
        {
            if (_vm is null)
            {
                RaiseCloseRequested();
                return;
            }
            try
            {
                await _vm.CloseComposeAsync(ComposeCloseDecision.Save);
            }
            finally
            {
                // Post queues the event on the UI thread, so listeners run there whatever thread
                // the await resumed on.
                Dispatcher.UIThread.Post(RaiseCloseRequested);
            }
        }

        /// <summary>
        /// Ignored while another confirm is showing. Reset passes no primary label, so only the
        /// reset and cancel buttons appear.
        /// </summary>
        private void OnResetClick(object? sender, RoutedEventArgs e)
        {
            if (_confirmKind != ComposeConfirmKind.None) return;
            ShowConfirm(
                ComposeConfirmKind.Reset,
                AppCopy.L("compose.reset"),
                AppCopy.L("compose.resetConfirm"),
                primary: null,
                secondary: AppCopy.L("compose.reset"),
                cancel: AppCopy.L("common.cancel"));
        }

        /// <summary>
        /// A null primary or secondary label hides that button; the cancel button is always shown.
        /// Editor host visibility is recomputed after the scrim appears.
        /// </summary>
        private void ShowConfirm(
            ComposeConfirmKind kind,
            string title,
            string message,
            string? primary,
            string? secondary,
            string cancel)
        {
            _confirmKind = kind;
            ConfirmTitle.Text = title;
            ConfirmMessage.Text = message;
            ConfirmPrimaryButton.Content = primary;
            ConfirmPrimaryButton.IsVisible = primary is not null;
            ConfirmSecondaryButton.Content = secondary;
            ConfirmSecondaryButton.IsVisible = secondary is not null;
            ConfirmCancelButton.Content = cancel;
            ConfirmScrim.IsVisible = true;
            SyncEditorHostVisibility();

            // Focus the primary choice, or the secondary one when there is none.
            if (primary is not null) ConfirmPrimaryButton.Focus();
            else ConfirmSecondaryButton.Focus();
        }

        /// <summary>
        /// Clearing _confirmKind lets RequestClose and OnResetClick show a confirm again.
        /// </summary>
        private void HideConfirm()
        {
            _confirmKind = ComposeConfirmKind.None;
            ConfirmScrim.IsVisible = false;
            SyncEditorHostVisibility();
        }

        private void OnConfirmPrimary(object? sender, RoutedEventArgs e)
        {
            // The kind is read before HideConfirm resets it to None, otherwise the check below
            // would never match.
            var kind = _confirmKind;
            HideConfirm();
            if (kind == ComposeConfirmKind.Exit)
            {
                // Only the exit confirm has a primary button. Its task is not awaited, and
                // SaveThenCloseAsync raises the close event itself.
                _ = SaveThenCloseAsync();
            }
        }

        private void OnConfirmSecondary(object? sender, RoutedEventArgs e)
        {
            var kind = _confirmKind;
            HideConfirm();
            switch (kind)
            {
                case ComposeConfirmKind.Exit:
                    // Discard: close without sending and without keeping the draft.
                    _vm?.CloseComposeAsync(ComposeCloseDecision.Discard);
                    RaiseCloseRequested();
                    break;
                // Reset runs the view model's reset command.
                case ComposeConfirmKind.Reset:
                    _vm?.ResetCommand.Execute(null);
                    break;
            }
        }

        private void OnConfirmCancel(object? sender, RoutedEventArgs e)
        {
            CancelConfirm();
        }

        /// <summary>
        /// Hides the overlay and, for the exit confirm only, tells the view model the close was
        /// cancelled.
        /// </summary>
        private void CancelConfirm()
        {
            var kind = _confirmKind;
            HideConfirm();
            // Only the exit confirm reports its cancellation back to the view model.
            if (kind == ComposeConfirmKind.Exit)
            {
                _vm?.CloseComposeAsync(ComposeCloseDecision.Cancel);
            }
        }

        /// <summary>
        /// Forwards to the view model so a caller outside the view can commit recipients typed but
        /// not yet turned into chips.
        /// </summary>
        public void CommitPendingRecipients()
        {
            _vm?.CommitPendingRecipients();
        }
    }
}
