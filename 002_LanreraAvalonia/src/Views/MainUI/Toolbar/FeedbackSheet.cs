/*
 * Builds a feedback form shown over the window: five text fields, a line listing attached images,
 * a confirmation box, a notice line and Cancel and Send buttons, all stacked in one card. Edits to
 * the summary, quick-wins, long-term and notes fields, a change of the confirmation box and each
 * attachment change recompute whether Send is enabled, by passing a FeedbackInput snapshot of the
 * fields to the view model's CanSend. Picking images and sending both go through
 * FeedbackSheetViewModel, and the notice it returns is shown under the form. The sheet is made
 * through Present, which stores the overlay host that Cancel and a successful send close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.MainUI.Toolbar;

namespace Lanrera.Avalonia.Views.MainUI.Toolbar;

/// <summary>
/// The "report a bug / suggest an improvement" sheet opened from the titlebar button: what the
/// user writes, a reply address, up to five pictures and the confirmation, sent through
/// <see cref="FeedbackSheetViewModel"/>. It shows over the window and closes after a send that
/// succeeded.
/// </summary>
public sealed class FeedbackSheet : UserControl
{
    readonly FeedbackSheetViewModel _vm = new();
    /// <summary>
    /// Summary and reply address are single-line; the other three accept returns, wrap, and start
    /// at least 60 pixels high.
    /// </summary>
    readonly TextBox _summary = Field(false), _quickWins = Field(true), _longTerm = Field(true), _notes = Field(true), _replyTo = Field(false);
    readonly CheckBox _confirm = new();
    readonly Button _send = new();
    readonly TextBlock _attachments = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _notice = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Null until Present assigns it after the constructor returns; closing goes only through this
    /// host.
    /// </summary>
    WindowOverlayHost? _host;

    static string L(string key) => InsightLocalizer.L(key);

    static TextBox Field(bool multiline) => new()
    {
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multiline ? 60 : 0,
    };

    /// <summary>Opens the sheet over the window that holds <paramref name="anchor"/>.</summary>
    public static void Present(Control anchor)
    {
        var sheet = new FeedbackSheet();
        // The host is stored after construction, so no constructor step can close the sheet; the
        // click handlers read it later, when it is set.
        sheet._host = WindowOverlayHost.Present(anchor, sheet);
    }

    FeedbackSheet()
    {
        Width = 460;
        _confirm.Content = _vm.ConfirmLabel;
        ToolTip.SetTip(_confirm, _vm.ConfirmHint);
        _send.Content = L("nav.feedbackSend");
        var cancel = new Button { Content = L("common.cancel") };
        var addImages = new Button { Content = _vm.AddImagesLabel };
        var removeAll = new Button { Content = _vm.RemoveAllLabel };

        // The reply field is not in this list, so typing only a reply address does not recompute
        // Send; its text is read the next time one of these handlers fires.
        foreach (var box in new[] { _summary, _quickWins, _longTerm, _notes })
            box.TextChanged += (_, _) => UpdateSend();
        _confirm.IsCheckedChanged += (_, _) => UpdateSend();
        _vm.AttachmentsChanged += UpdateAttachments;
        _send.Click += async (_, _) => await SendAsync();
        cancel.Click += (_, _) => _host?.Close();
        addImages.Click += async (_, _) => await AddImagesAsync();
        removeAll.Click += (_, _) => _vm.ClearAttachments();

        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(20) };
        // Each row adds a 12-pixel medium-weight localized caption and then its control, so the
        // order of the Row calls is the order on screen.
        void Row(string labelKey, Control c)
        {
            panel.Children.Add(new TextBlock { Text = L(labelKey), FontSize = 12, FontWeight = FontWeight.Medium });
            panel.Children.Add(c);
        }
        Row("nav.feedbackSummary", _summary);
        Row("nav.feedbackQuickWins", _quickWins);
        Row("nav.feedbackLongTerm", _longTerm);
        Row("nav.feedbackNotes", _notes);
        Row("nav.feedbackReplyTo", _replyTo);
        panel.Children.Add(new TextBlock { Text = _vm.AttachmentsLabel, FontSize = 12, FontWeight = FontWeight.Medium });
        panel.Children.Add(_attachments);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { addImages, removeAll } });
        panel.Children.Add(_confirm);
        panel.Children.Add(_notice);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, _send } });

        var card = new Border { CornerRadius = new CornerRadius(12), Child = panel };
        // The background follows the "LanreraCardBrush" resource through an observable, so it
        // changes when that resource changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("LanreraCardBrush"));
        Content = card;
        // Both run once so the attachment text and Send's state match the empty form from the
        // start.
        UpdateAttachments();
        UpdateSend();
    }

    /// <summary>
    /// Null text counts as empty, and only an IsChecked of true counts as confirmed; an
    /// indeterminate box does not.
    /// </summary>
    FeedbackInput Input() => new(
        _summary.Text ?? string.Empty, _quickWins.Text ?? string.Empty, _longTerm.Text ?? string.Empty,
        _notes.Text ?? string.Empty, _replyTo.Text ?? string.Empty, _confirm.IsChecked == true);

    void UpdateSend()
    {
        _send.IsEnabled = _vm.CanSend(Input());
        // While the view model reports a send in progress, the button keeps the sending label even
        // if other edits call this.
        _send.Content = _vm.IsSending ? _vm.SendingLabel : L("nav.feedbackSend");
    }

    void UpdateAttachments()
    {
        // For two files "a.png" and "b.png" this gives "a.png, b.png — " followed by the view
        // model's limit text.
        _attachments.Text = _vm.HasAttachments
            ? string.Join(", ", _vm.Attachments.Select(a => a.FileName)) + " — " + _vm.MaxImagesText
            : _vm.NoImagesText;
        UpdateSend();
    }

    void Show(FeedbackNotice? notice)
    {
        // A null notice only hides the line and leaves its old text in place.
        _notice.IsVisible = notice is not null;
        if (notice is null) return;
        _notice.Text = notice.Title + " — " + notice.Message;
    }

    async Task AddImagesAsync()
    {
        // At the limit the picker is never opened; the view model's limit notice is shown instead.
        if (!_vm.CanAddAttachment) { Show(_vm.AttachmentLimitNotice); return; }
        try
        {
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            // With no top level or no storage provider, nothing is picked and nothing is shown.
            if (storage is null) return;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
            });
            // Each file keeps its name and an opener that is called later, so streams are opened
            // only when the view model reads them.
            var picked = files.Select(f => new FeedbackFile(f.Name, () => f.OpenReadAsync())).ToList();
            // An empty selection, such as a cancelled picker, adds nothing and leaves the notice
            // as it was.
            if (picked.Count > 0) Show(await _vm.AddAttachmentsAsync(picked));
        }
        catch (Exception ex)
        {
            // Only the exception's type name is passed on; the notice line is not changed here.
            _vm.NoteImagePickerFailed(ex.GetType().Name);
        }
    }

    async Task SendAsync()
    {
        var input = Input();
        // Send is disabled and relabelled before the await, so a second click cannot start another
        // send; UpdateSend then restores its state from CanSend and IsSending.
        _send.IsEnabled = false;
        _send.Content = _vm.SendingLabel;
        var notice = await _vm.SendAsync(input);
        Show(notice);
        UpdateSend();
        // The notice is shown first, so after a failure the form stays open with its message; only
        // a success notice closes the sheet.
        if (notice is { IsSuccess: true }) _host?.Close();
    }
}
