/*
 * Builds the attachment "chips" in code: a rounded card holding a file-type icon, the file name
 * and size, and a remove button. Each chip's bindings that have no path bind to the chip's
 * DataContext, which is the attachment item the ItemsControl assigns. Value converters are looked
 * up once per chip from this view's resources. Theme brushes are bound to resource observables so
 * that they follow later resource changes. The panel templates lay list items out horizontally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using SymbolIcon = Lanrera.Avalonia.Controls.SymbolIcon;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// Compose-mode email sender view. Each attachment is shown as a card with a per-extension
/// icon (symbol and tint supplied by the <c>FileIconSymbolConv</c> / <c>FileIconTintConv</c>
/// resources), the file name and size, and a remove button bound to the hosting list's
/// view model. Attachment lists lay their items out in a horizontal stack.
/// </summary>
public partial class EmailSenderView : UserControl
{
    /// <summary>
    /// Both template parameters are ignored, so every realized item gets a freshly built chip. The
    /// template is an instance method because building the chip calls FindConverter on this view.
    /// </summary>
    private IDataTemplate CreateAttachmentItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildAttachmentChip());

    private static ITemplate<Panel?> CreateAttachmentsItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });

    private static ITemplate<Panel?> CreateFilesAttachedItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });

    private static ITemplate<Panel?> CreateInlineItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    private Control BuildAttachmentChip()
    {
        var chip = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            BoxShadow = BoxShadows.Parse("0 1 4 0 #0A000000"),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // BindDynamic is used instead of a one-time lookup, so the card picks up a new brush if
        // the resource is replaced.
        BindDynamic(chip, Border.BackgroundProperty, "LanreraCardBrush");
        BindDynamic(chip, Border.BorderBrushProperty, "LanreraBorderLightBrush");
        // An empty Binding targets the DataContext itself, so both the tooltip and Tag hold the
        // attachment item. Code that receives the chip, such as the tap handler, can read the item
        // from Tag.
        chip.Bind(ToolTip.TipProperty, new Binding());
        chip.Bind(Control.TagProperty, new Binding());
        chip.AddHandler(PointerReleasedEvent, OnAttachmentRowTap, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chip.Child = row;

        // File-type icon over a faint tinted square
        var iconHost = new Panel { Width = 32, Height = 32 };
        row.Children.Add(iconHost);

        // The low opacity turns the tint into a faint square behind the icon. It uses the same
        // tint converter as the symbol brush, so the square and the symbol share a colour.
        var iconBackground = new Border { CornerRadius = new CornerRadius(6), Opacity = 0.1 };
        // If FindConverter returns null, the binding passes the raw item to the property without
        // conversion.
        iconBackground.Bind(Border.BackgroundProperty, new Binding { Converter = FindConverter("FileIconTintConv") });
        iconHost.Children.Add(iconBackground);

        var icon = new SymbolIcon
        {
            PointSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 16,
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding { Converter = FindConverter("FileIconSymbolConv") });
        icon.Bind(SymbolIcon.BrushProperty, new Binding { Converter = FindConverter("FileIconTintConv") });
        BindDynamic(icon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Document");
        iconHost.Children.Add(icon);

        // File name and size
        var textStack = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 160,
        };
        row.Children.Add(textStack);

        // With MaxLines 1 and the parent's MaxWidth of 160, a long file name is cut with an
        // ellipsis instead of widening the chip.
        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding { Converter = FindConverter("AttPathNameConv") });
        BindDynamic(nameText, TextBlock.ForegroundProperty, "LanreraNavTextBrush");
        textStack.Children.Add(nameText);

        var sizeText = new TextBlock { FontSize = 10 };
        sizeText.Bind(TextBlock.TextProperty, new Binding { Converter = FindConverter("AttPathSizeConv") });
        BindDynamic(sizeText, TextBlock.ForegroundProperty, "LanreraNavSecondaryTextBrush");
        textStack.Children.Add(sizeText);

        // Remove button, bound to the command of the list's view model
        var removeButton = new Button();
        removeButton.Classes.Add("attachRemove");
        // The button inherits the item as its DataContext, so the binding climbs to the nearest
        // ItemsControl and takes the command from that list's view model.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAttachmentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // The parameter is the attachment item itself, which tells the command which entry to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var removeIcon = new SymbolIcon
        {
            Symbol = "xmark.circle.fill",
            PointSize = 16,
            Opacity = 0.6,
            FallbackSize = 12,
        };
        BindDynamic(removeIcon, SymbolIcon.BrushProperty, "LanreraSystemGrayBrush");
        BindDynamic(removeIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Close");
        removeButton.Content = removeIcon;
        row.Children.Add(removeButton);

        return chip;
    }

    /// <summary>
    /// This resolves the key once, when the chip is built. The as-cast yields null when the key is
    /// missing or the resource is not an IValueConverter.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    /// <summary>
    /// The observable supplies the current resource value and pushes a new value whenever that
    /// resource changes.
    /// </summary>
    private static void BindDynamic(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
