/*
 * Shows one email and builds its attachment rows in code. BuildAttachmentItem makes a row whose
 * data context is an attachment and places that attachment in the Tag of the row's open and save
 * buttons. The click handlers read the attachment back from the Tag. An open click writes the
 * attachment to the temp folder and launches it, and a save click goes through SaveAttachment,
 * which needs the top-level Window for its file picker. The host assigns the public callback
 * properties.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Services;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

/// <summary>
/// Displays a full email with sender info, subject, body, and attachments.
/// Delegates all actions to the caller via events or callbacks instead of
/// manipulating its own visibility.
/// </summary>
public partial class EmailDetailView : UserControl
{
    /// <summary>Callback invoked when the back button is clicked.</summary>
    public Action? OnBack { get; set; }

    /// <summary>Callback invoked when the compose/reply button is clicked.</summary>
    public Action<BookedEmailMetaData>? ComposeOpen { get; set; }

    /// <summary>Callback invoked when the attachment panel is toggled (pass true to show, false to hide).</summary>
    public Action<bool>? OnAttachmentToggle { get; set; }

    public EmailDetailView()
    {
        InitializeComponent();
    }

    /// <summary>Builds one row of the attachment list; the data context is the attachment.</summary>
    private Control BuildAttachmentItem()
    {
        // Each converter is null if its resource is missing or is not an IValueConverter, and the
        // bindings below then run without a converter.
        var nameConverter = this.FindResource("AttNameConv") as IValueConverter;
        var iconConverter = this.FindResource("AttIconConv") as IValueConverter;
        var sizeConverter = this.FindResource("AttSizeConv") as IValueConverter;

        var root = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // Binding to a resource observable lets the brush follow theme or resource changes after
        // the row is built.
        root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("LanreraBorderBrush"));

        var rowPanel = new DockPanel();
        root.Child = rowPanel;

        // Save button on the right
        var saveButton = new Button
        {
            Padding = new Thickness(6, 8, 6, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(saveButton, Dock.Right);
        saveButton.Classes.Add("bare");
        // An empty Binding binds Tag to the data context itself, the attachment, which
        // OnSaveAttachmentClick matches on.
        saveButton.Bind(Control.TagProperty, new Binding());
        saveButton.Click += OnSaveAttachmentClick;

        var saveIcon = new LanreraIcon
        {
            Size = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        saveIcon.Bind(LanreraIcon.DataProperty, saveIcon.GetResourceObservable("LanreraIcon.ArrowDownCircle"));
        saveIcon.Bind(LanreraIcon.BrushProperty, saveIcon.GetResourceObservable("LanreraTextSecondaryBrush"));
        saveButton.Content = saveIcon;
        // The save button is added before openButton, so the DockPanel fills the remaining width
        // with openButton as the last child.
        rowPanel.Children.Add(saveButton);

        // Open button filling the rest of the row
        var openButton = new Button
        {
            Padding = new Thickness(0, 8, 0, 8),
        };
        openButton.Classes.Add("bare");
        openButton.Bind(Control.TagProperty, new Binding());
        openButton.Click += OnAttachmentClick;
        // The tooltip shows the full name, because nameText below may be cut off with an ellipsis.
        openButton.Bind(ToolTip.TipProperty, new Binding { Converter = nameConverter });

        var contentPanel = new DockPanel();
        openButton.Content = contentPanel;

        var iconHolder = new Border
        {
            Width = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(iconHolder, Dock.Left);

        var typeIcon = new LanreraIcon
        {
            Size = 15,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        typeIcon.Bind(LanreraIcon.DataProperty, new Binding { Converter = iconConverter });
        typeIcon.Bind(LanreraIcon.BrushProperty, typeIcon.GetResourceObservable("LanreraAccentBrush"));
        iconHolder.Child = typeIcon;
        contentPanel.Children.Add(iconHolder);

        var sizeText = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
        };
        // The size text is docked right before nameText is added, so the name takes the middle and
        // is the part that gets trimmed.
        DockPanel.SetDock(sizeText, Dock.Right);
        sizeText.Bind(TextBlock.TextProperty, new Binding { Converter = sizeConverter });
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("LanreraTextSecondaryBrush"));
        contentPanel.Children.Add(sizeText);

        var nameText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding { Converter = nameConverter });
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("LanreraTextBrush"));
        // The font size is only applied if the resource exists as a double; otherwise the
        // TextBlock keeps its default size.
        if (this.FindResource("LanreraFontSize.Body") is double bodyFontSize)
            nameText.FontSize = bodyFontSize;
        contentPanel.Children.Add(nameText);

        rowPanel.Children.Add(openButton);

        return root;
    }

    /// <summary>Saves the attachment to a temp file and opens it with the default app.</summary>
    private void OnAttachmentClick(object? sender, RoutedEventArgs e)
    {
        // Any sender without an Attachment in its Tag is ignored.
        if (sender is Button { Tag: Attachment att })
        {
            try
            {
                // GetFileName drops directory parts from the attachment's name, so
                // "a/b/report.pdf" becomes "report.pdf" and is written directly into the temp
                // folder. An existing file with that name is overwritten.
                string safeName = Path.GetFileName(att.FileName);
                string tempPath = Path.Combine(Path.GetTempPath(), safeName);
                File.WriteAllBytes(tempPath, att.Extract());
                HelperMethod.OpenProcess(tempPath);
            }
            catch (Exception ex)
            {
                // A failure in naming, writing or launching is caught, and its message is passed
                // to MessageBoxAvalonia.
                _ = new MessageBoxAvalonia(ex.Message, "Fehler", MessageBoxAvalonia.MessageBoxButtons.OK);
            }
        }
    }

    /// <summary>Saves an attachment to a location picked by the user and opens the containing folder.</summary>
    public static async Task SaveAttachment(Attachment attachment, Window? owner)
    {
        // Without an owner window there is no storage provider to ask, so nothing is saved.
        if (owner is null)
            return;

        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = attachment.FileName,
            FileTypeChoices = new[] { FilePickerFileTypes.All },
        });
        // file is null when the picker is cancelled, and TryGetLocalPath gives null for a location
        // outside the local file system. Both cases skip the write.
        var path = file?.TryGetLocalPath();

        if (path is not null)
        {
            File.WriteAllBytes(path, attachment.Extract());
            // Opens the folder that holds the saved file rather than the file itself.
            HelperMethod.OpenProcess(Path.GetDirectoryName(path)!);
        }
    }

    /// <summary>Saves the currently selected attachment to disk.</summary>
    private async void OnSaveAttachmentClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Attachment selected })
        {
            try
            {
                // GetTopLevel can return a top level that is not a Window, and SaveAttachment then
                // returns without saving. Exceptions are caught here because this handler is async
                // void.
                await SaveAttachment(selected, Window.GetTopLevel(this) as Window);
            }
            catch (Exception ex)
            {
                _ = new MessageBoxAvalonia(ex.Message, "Fehler", MessageBoxAvalonia.MessageBoxButtons.OK);
            }
        }
    }
}
