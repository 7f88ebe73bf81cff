/*
 * Builds Avalonia controls in code for the custom email wizard's item templates: a selectable
 * preset chip, a wrapping panel that holds the chips, and a DNS record card with its own panel for
 * values. Each builder returns a fresh control tree whose bindings resolve against the item it is
 * given as DataContext. The card builder reuses the value-panel builder and a row builder as
 * factories, so each card gets its own panel and rows.
 */
#pragma warning disable CS1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class CustomEmailWizardView : UserControl
{
    private partial class XamlClosure_81
    {
        // Preset chip: envelope icon for providers, pencil icon for the custom entry.
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var chip = new Button();
            chip.Classes.Add("cwChip");
            // Adds or removes the "selected" style class as IsSelected changes, so the styles can
            // mark the chosen preset.
            chip.BindClass("selected", new Binding("IsSelected"), null);
            // Only the right and bottom margins are set, so the chips themselves make the
            // horizontal and vertical gaps inside the WrapPanel.
            chip.Margin = new Thickness(0, 0, PresetSpacing, PresetSpacing);
            // The chip's DataContext is a preset item, so the command is looked up on the
            // DataContext of the nearest ItemsControl ancestor; outside an ItemsControl this
            // binding finds no source and the chip has no command.
            chip.Bind(Button.CommandProperty, new Binding("DataContext.SelectPresetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // Sends the item's Preset to SelectPresetCommand, so the handler gets the preset
            // rather than the wrapper item.
            chip.Bind(Button.CommandParameterProperty, new Binding("Preset"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            chip.Content = content;

            var mailIcon = new SymbolIcon
            {
                Symbol = "envelope.fill",
                PointSize = 13,
                Width = 19,
                Height = 13.5,
                FallbackSize = 16,
                Weight = SymbolWeight.Semibold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Both icons are always added, and their visibility is bound to IsCustom and its
            // negation, so normally one icon shows at a time.
            mailIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsCustom"));
            content.Children.Add(mailIcon);

            var customIcon = new SymbolIcon
            {
                Symbol = "square.and.pencil",
                PointSize = 13,
                Width = 16,
                Height = 16,
                FallbackSize = 14.5,
                Weight = SymbolWeight.Semibold,
                VerticalAlignment = VerticalAlignment.Center
            };
            customIcon.Bind(Visual.IsVisibleProperty, new Binding("IsCustom"));
            content.Children.Add(customIcon);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            return chip;
        }

        /// <summary>
        /// Items panel for the chip list, spaced by the chips' own margins.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        // DNS record card: type badge, host name and the list of values.
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("cwDnsCard");

            var cardStack = new StackPanel { Spacing = PresetSpacing };
            card.Child = cardStack;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            cardStack.Children.Add(header);

            var badge = new Panel();
            header.Children.Add(badge);

            // A Panel stacks its children on top of each other, so this tint sits behind the type
            // text as a badge background at 12% opacity. Its brush comes from the cwTint style.
            var tint = new Border { Opacity = 0.12 };
            tint.Classes.Add("cwTint");
            badge.Children.Add(tint);

            var typeText = new TextBlock
            {
                Margin = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 14
            };
            typeText.Bind(TextBlock.TextProperty, new Binding("RecordType"));
            // A resource observable, not a one-time lookup, keeps the accent colour current when
            // theme resources change.
            typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("LanreraSemanticAccentBrush"));
            badge.Children.Add(typeText);

            var hostText = new TextBlock
            {
                FontSize = PresetSpacing,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 15,
                VerticalAlignment = VerticalAlignment.Center
            };
            hostText.Bind(TextBlock.TextProperty, new Binding("Host"));
            hostText.Bind(TextBlock.FontFamilyProperty, hostText.GetResourceObservable("LanreraFontMonoFamily"));
            hostText.Bind(TextBlock.ForegroundProperty, hostText.GetResourceObservable("LanreraSystemLabelBrush"));
            header.Children.Add(hostText);

            // The panel and item template are factories that capture serviceProvider, so each card
            // builds its own StackPanel and DnsValueRow controls.
            var valueItems = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_11(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<DnsValueRow>((_, _) => (Control)Build_12(serviceProvider))
            };
            // Resolves against the card's record, so each card lists only its own values.
            valueItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
            cardStack.Children.Add(valueItems);

            return card;
        }

        /// <summary>
        /// Gives the value rows the same spacing as the card's outer stack, so rows and header line
        /// up evenly.
        /// </summary>
        public static object Build_11(IServiceProvider serviceProvider)
        {
            return new StackPanel { Spacing = PresetSpacing };
        }
    }
}
