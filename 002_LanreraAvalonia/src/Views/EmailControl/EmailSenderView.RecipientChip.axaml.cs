/*
 * Builds the visual for one email recipient chip in code and supplies the data template for
 * recipient suggestions. The chip reads everything from its item's DataContext: the name/email
 * pair or the email alone, depending on the item's flags. Its remove button calls a command on the
 * enclosing ItemsControl's DataContext, passing the chip's email.
 */
using System;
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
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class EmailSenderView : UserControl
{
    private Control BuildRecipientChip()
    {
        var chip = new Border();
        chip.Classes.Add("recipientChip");
        // The handlers are attached with Direct and Bubble routing, so presses on child elements
        // also reach them. Because handledEventsToo is not passed, events a child has already
        // marked handled are skipped.
        chip.AddHandler(PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(OnChipPointerPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        chip.AddHandler(PointerMovedEvent, new EventHandler<PointerEventArgs>(OnChipPointerMoved), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        chip.AddHandler(PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(OnChipPointerReleased), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        chip.Child = row;

        var namedPanel = new StackPanel();
        row.Children.Add(namedPanel);
        namedPanel.VerticalAlignment = VerticalAlignment.Center;
        namedPanel.Spacing = 1;
        // This panel and emailOnlyText are shown by two separate item flags, HasDisplayName and
        // ShowEmailOnly. Their visibility depends on the item keeping those flags consistent.
        namedPanel.Bind(IsVisibleProperty, new Binding("HasDisplayName"));

        var nameText = new TextBlock();
        namedPanel.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.FontSize = 12;
        nameText.FontWeight = FontWeight.SemiBold;
        nameText.MaxLines = 1;
        // GetResourceObservable keeps the brush in step with later resource changes, such as a
        // theme switch, instead of reading it once.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("LanreraNavTextBrush"));

        var emailText = new TextBlock();
        namedPanel.Children.Add(emailText);
        emailText.Bind(TextBlock.TextProperty, new Binding("Email")
        {
            Converter = (IValueConverter?)this.FindResource("CompactEmailConv")
        });
        emailText.FontSize = 10;
        emailText.MaxLines = 1;
        emailText.Bind(TextBlock.ForegroundProperty, emailText.GetResourceObservable("LanreraNavSecondaryTextBrush"));

        var emailOnlyText = new TextBlock();
        row.Children.Add(emailOnlyText);
        emailOnlyText.Bind(TextBlock.TextProperty, new Binding("Email")
        {
            Converter = (IValueConverter?)this.FindResource("CompactEmailConv")
        });
        emailOnlyText.VerticalAlignment = VerticalAlignment.Center;
        emailOnlyText.FontSize = 12;
        emailOnlyText.FontWeight = FontWeight.Medium;
        emailOnlyText.MaxLines = 1;
        emailOnlyText.Bind(IsVisibleProperty, new Binding("ShowEmailOnly"));
        emailOnlyText.Bind(TextBlock.ForegroundProperty, emailOnlyText.GetResourceObservable("LanreraNavTextBrush"));

        var removeButton = new Button();
        row.Children.Add(removeButton);
        removeButton.Classes.Add("chipRemove");
        // FindAncestor resolves to the nearest ItemsControl above the chip, so the command comes
        // from the list's DataContext rather than from the recipient item.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveRecipientCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        removeButton.Bind(Button.CommandParameterProperty, new Binding("Email"));

        var removeIcon = new SymbolIcon();
        removeButton.Content = removeIcon;
        removeIcon.Symbol = "xmark";
        removeIcon.PointSize = 9;
        removeIcon.Weight = SymbolWeight.Bold;
        removeIcon.Bind(SymbolIcon.BrushProperty, removeIcon.GetResourceObservable("LanreraNavSecondaryTextBrush"));
        removeIcon.Bind(SymbolIcon.FallbackDataProperty, removeIcon.GetResourceObservable("LanreraIcon.Close"));
        removeIcon.FallbackSize = 9;

        return chip;
    }

    private IDataTemplate CreateRecipientSuggestionTemplate()
    {
        // Both template arguments are ignored, so each suggestion gets a newly built control that
        // binds through its own DataContext.
        return new FuncDataTemplate<RecipientSuggestion>((_, _) => BuildRecipientSuggestionItem());
    }
}
