/*
 * Partial-method hooks react to generated property changes: showing the AI draft input clears its
 * prompt, a new account email refreshes the attachment gate, and expanding or collapsing any
 * recipient list rebuilds the chips.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.EmailLogic;
namespace Lanrera.Windows.Views.EmailControl;
public partial class EmailSenderViewModel : ObservableObject
{
    partial void OnIsAIDraftInputPresentedChanged(bool value)
    {
        // Only showing the input clears the prompt; hiding it keeps the text.
        if (value) AiDraftPromptText = string.Empty;
    }
    partial void OnAccountEmailChanged(string value)
    {
        // With no gate object, _gate keeps its previous value.
        if (_attachmentGate == null) return;
        _gate = _attachmentGate.Peek(value);
        // The discard starts the refresh without awaiting it, so the handler returns right after
        // the synchronous Peek.
        _ = RefreshAttachmentGateAsync(value);
    }
    private static readonly TimeSpan SuggestionDebounce = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan ExitWaitBudget = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LogPeekBudget = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SnapshotWaitBudget = TimeSpan.FromSeconds(30);
    partial void OnToRecipientsExpandedChanged(bool value) => RebuildRecipientChips();
    partial void OnCcRecipientsExpandedChanged(bool value) => RebuildRecipientChips();
    partial void OnBccRecipientsExpandedChanged(bool value) => RebuildRecipientChips();
    private void NotifyAttachmentCountsChanged()
    {
        // These names must match the property names exactly, or listeners will not see the change.
        OnPropertyChanged("TotalAttachmentCount");
        OnPropertyChanged("HasAnyAttachment");
    }
    internal sealed record DroppedAttachment(string Filename, bool Carried, string Code, object? Source = null);
    internal sealed record OutgoingAttachmentPlan(IReadOnlyList<MailSendAttachment> Parts, IReadOnlyList<DroppedAttachment> Dropped, int DuplicatesSkipped, IReadOnlyList<object> KeptSources);
}
