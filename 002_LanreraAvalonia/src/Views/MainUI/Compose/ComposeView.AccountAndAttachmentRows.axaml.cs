/*
 * Builds the compose view's item templates for the From-account picker and the attachment chips
 * entirely in code. Each template property returns a new FuncDataTemplate whose builder creates a
 * fresh control tree per item. The text in that tree binds by name to the item's DisplayName,
 * EmailAddress, FileName, SizeLabel and Path through the inherited data context. Brushes and icon
 * geometry come from resources through BindResource, and every clickable element routes to one of
 * the class's shared click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

public partial class ComposeView : UserControl
{
    // ── Item templates ───────────────────────────────────────────────────

    /// <summary>Row in the From-account picker.</summary>
    private IDataTemplate AccountRowTemplate
        => new FuncDataTemplate<object>((_, _) => BuildAccountRow());

    /// <summary>Chip for a single attached file.</summary>
    private IDataTemplate AttachmentChipTemplate
        => new FuncDataTemplate<object>((_, _) => BuildAttachmentChip());

    /// <summary>
    /// Each FuncTemplate runs its factory on every Build, so a single static instance can serve
    /// several items controls without them sharing one panel instance.
    /// </summary>
    private static ITemplate<Panel?> ToWrapItemsPanel { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());
    private static ITemplate<Panel?> CcWrapItemsPanel { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());
    private static ITemplate<Panel?> BccWrapItemsPanel { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());
    private static ITemplate<Panel?> HorizontalItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
    private static ITemplate<Panel?> AttachmentWrapItemsPanel { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// The name and address lines are stacked vertically inside a button, so the whole row is one
    /// click target.
    /// </summary>
    private Control BuildAccountRow()
    {
        var nameText = new TextBlock { FontWeight = FontWeight.Medium, FontSize = 12 };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(nameText, TextBlock.ForegroundProperty, "LanreraTextBrush");

        var addressText = new TextBlock();
        addressText.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        addressText.Classes.Add("footnote");

        var row = new Button
        {
            Content = new StackPanel { Children = { nameText, addressText } },
        };
        row.Classes.Add("acctRow");
        // Every row subscribes the same handler, so the handler can only tell rows apart through
        // the sender's data context or Tag.
        row.Click += OnAccountSelected;
        // Tag carries the row's EmailAddress, which gives the shared handler a per-row value it
        // can read straight from the sender.
        row.Bind(Control.TagProperty, new Binding("EmailAddress"));
        return row;
    }

    /// <summary>
    /// Lays out an icon tile, a name-and-size stack and a remove button horizontally on a card,
    /// then wraps the card in a button.
    /// </summary>
    private Control BuildAttachmentChip()
    {
        var docIcon = new LanreraIcon
        {
            Size = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(docIcon, LanreraIcon.DataProperty, "LanreraIcon.Doc");
        BindResource(docIcon, LanreraIcon.BrushProperty, "LanreraAccentBrush");

        var iconTile = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Child = docIcon,
        };
        BindResource(iconTile, Border.BackgroundProperty, "LanreraStatusAskAIBgBrush");

        // With a MaxWidth of 140 and CharacterEllipsis, a long file name is cut off with an
        // ellipsis instead of widening the chip.
        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 140,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        BindResource(nameText, TextBlock.ForegroundProperty, "LanreraTextBrush");

        var sizeText = new TextBlock();
        sizeText.Bind(TextBlock.TextProperty, new Binding("SizeLabel"));
        sizeText.Classes.Add("footnote");

        var textStack = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameText, sizeText },
        };

        var closeIcon = new LanreraIcon { Size = 10 };
        BindResource(closeIcon, LanreraIcon.DataProperty, "LanreraIcon.Close");
        BindResource(closeIcon, LanreraIcon.BrushProperty, "LanreraTextSecondaryBrush");

        // The padding of zero and the MinHeight of 20 keep this button close to the size of its
        // 10-pixel close icon.
        var removeButton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            MinHeight = 20,
            Content = closeIcon,
        };
        removeButton.Classes.Add("macPlain");
        removeButton.Click += OnRemoveAttachmentClick;

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            BoxShadow = BoxShadows.Parse("0 1 5 0 #09000000"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { iconTile, textStack, removeButton },
            },
        };
        BindResource(card, Border.BackgroundProperty, "LanreraCardBrush");
        BindResource(card, Border.BorderBrushProperty, "LanreraBorderLightBrush");

        // Wrapping the card in a button makes the whole chip clickable, and the tooltip shows the
        // item's Path, which the chip itself never displays.
        var chip = new Button { Content = card };
        chip.Classes.Add("rowTap");
        chip.Click += OnAttachmentChipClick;
        chip.Bind(ToolTip.TipProperty, new Binding("Path"));
        return chip;
    }

}
