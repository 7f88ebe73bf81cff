/*
 * Shows a file attachment preview as a fixed-size card inside an overlay, placed over the anchor
 * visual or else the main window. Present finds the host visual, gets a view model for the path,
 * builds the card and hands it to WindowOverlayHost. The card's close button reaches that overlay
 * through a captured variable. BuildCard stacks a header, a one-pixel rule and a body. The body
 * first tries a platform file preview surface, then an image or text rendering by kind, and
 * otherwise shows the view model's unsupported message. Colors are theme resources looked up by
 * key, and a missing brush yields null.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Attachment preview as an in-window sheet presented through
/// WindowOverlayHost over the anchor (or the main window), not a detached
/// child Window.
/// </summary>
public static class AttachmentPreviewSheet
{
    private const double SheetWidth = 800;
    private const double SheetHeight = 600;
    /// <summary>
    /// Passed to WindowOverlayHost as the backdrop value behind the card.
    /// </summary>
    private const uint Scrim = 0x33000000;

    /// <summary>Returns false when presentation never started.</summary>
    public static bool Present(Visual? anchor, string path)
    {
        // Falls back to the desktop lifetime's main window only when no anchor is given. Under any
        // other lifetime, or before a main window exists, source stays null.
        var source = anchor
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
                as Visual;
        if (source == null)
        {
            Log.Warning("[첨부미리보기] 창을 못 띄움 reason=no_window");
            return false;
        }

        var vm = AttachmentPreviewViewModel.For(path);

        // overlay is declared before the card so the close lambda can capture it. The lambda reads
        // the variable at click time, after Present below has assigned it.
        WindowOverlayHost? overlay = null;
        var card = BuildCard(vm, close: () => overlay?.Close());
        overlay = WindowOverlayHost.Present(source, card, Scrim, null, false, true, false);
        // A null host means nothing was shown, so the caller gets false and the built card is
        // dropped.
        if (overlay == null)
        {
            Log.Warning("[첨부미리보기] 창을 못 띄움 reason=no_top_level");
            return false;
        }
        return true;
    }

    internal static Control BuildCard(AttachmentPreviewViewModel vm, Action close)
    {
        // LastChildFill lets the body, added last without a dock, take all space below the header
        // and the rule.
        var root = new DockPanel { LastChildFill = true };
        var header = BuildHeader(vm, close);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // If the divider brush is not found, Find returns null and the rule has no background.
        var rule = new Border { Height = 1, Background = Find("LanreraPaneDividerBrush") };
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(rule);
        root.Children.Add(BuildBody(vm));

        // ClipToBounds: an oversized native surface measures itself at its
        // own size, so the clip keeps it within the sheet.
        return new Border
        {
            Width = SheetWidth,
            Height = SheetHeight,
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Background = Find("LanreraCardBackgroundBrush") ?? Find("LanreraCardBrush"),
            Child = root,
        };
    }

    private static Control BuildHeader(AttachmentPreviewViewModel vm, Action close)
    {
        // The title column is star-sized, so a long file name is trimmed with an ellipsis while
        // the three buttons keep their natural widths.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(12) };
        var title = new TextBlock
        {
            Text = vm.FileName,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Find("LanreraSystemLabelBrush"),
        };
        header.Children.Add(title);

        var openButton = HeaderButton(vm.OpenExternallyLabel);
        openButton.Click += (_, _) => vm.OpenExternally();
        Grid.SetColumn(openButton, 1);
        openButton.Margin = new Thickness(12, 0, 0, 0);
        header.Children.Add(openButton);

        var download = HeaderButton(vm.DownloadLabel);
        // The button stays disabled while the download runs, so repeated clicks can't start
        // overlapping downloads. The finally block re-enables it even if DownloadAsync throws.
        download.Click += async (_, _) =>
        {
            download.IsEnabled = false;
            try { await vm.DownloadAsync(); }
            finally { download.IsEnabled = true; }
        };
        Grid.SetColumn(download, 2);
        download.Margin = new Thickness(12, 0, 0, 0);
        header.Children.Add(download);

        var closeButton = new Button
        {
            Classes = { "macPlain" },
            Padding = new Thickness(0),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new SymbolIcon { Symbol = "xmark.circle.fill", PointSize = 16, Weight = SymbolWeight.Bold, FallbackSize = 16 },
        };
        // The close button shows only an icon, so its label is supplied as a tooltip.
        ToolTip.SetTip(closeButton, vm.CloseLabel);
        closeButton.Click += (_, _) => close();
        Grid.SetColumn(closeButton, 3);
        header.Children.Add(closeButton);
        return header;
    }

    private static Control BuildBody(AttachmentPreviewViewModel vm)
    {
        // When TryCreate returns a platform preview surface, it is used instead of the kind-based
        // renderings below.
        if (FilePreviewSurface.TryCreate(vm.Path) is { } native)
        {
            return native;
        }
        switch (vm.Kind)
        {
            case AttachmentPreviewKind.Image:
                // Bitmap decodes the file from disk right here. The listed exception types are
                // logged and swallowed, so an unreadable or unsupported image falls through to the
                // unsupported message instead of breaking the sheet.
                try
                {
                    return new Image
                    {
                        Source = new Bitmap(vm.Path),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(12),
                    };
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException or NotSupportedException)
                {
                    Log.Information("[첨부미리보기] 그림을 못 그림 — 미리 볼 수 없음으로 reason={Kind}", ex.GetType().Name);
                }
                break;
            case AttachmentPreviewKind.Text:
                // A null result from ReadTextPreview also falls through to the unsupported
                // message.
                if (vm.ReadTextPreview() is string text)
                {
                    return new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new SelectableTextBlock
                        {
                            Text = text,
                            FontSize = 12,
                            Margin = new Thickness(12),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Find("LanreraSystemLabelBrush"),
                        },
                    };
                }
                break;
        }
        // Reached for every other kind, and for any image or text that could not be rendered.
        return new TextBlock
        {
            Text = vm.UnsupportedMessage,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24),
            Foreground = Find("LanreraSystemSecondaryLabelBrush"),
        };
    }

    /// <summary>
    /// Wraps the label in a rounded, padded, shaded border so the plain-styled button gets a
    /// visible background. The open and download buttons share this look.
    /// </summary>
    private static Button HeaderButton(string text)
    {
        return new Button
        {
            Classes = { "macPlain" },
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4),
                Background = Find("LanreraBorderLightBrush"),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    Foreground = Find("LanreraSystemLabelBrush"),
                },
            },
        };
    }

    /// <summary>
    /// Looks the key up in the application resources under the current theme variant. Returns null
    /// when there is no application, when the key is missing, or when the resource is not a brush.
    /// </summary>
    private static IBrush? Find(string key)
    {
        var app = Application.Current;
        return app != null
            && app.TryFindResource(key, Application.Current!.ActualThemeVariant, out var resource)
            ? resource as IBrush
            : null;
    }
}
