/*
 * Builds in code the clickable chip that stands for one business card in the editor sheet, plus
 * the horizontal panel that holds such chips. Each chip binds against its data context's
 * IsSelected, IsCompany and Card.Name, so the same builder serves every card. Clicking the chip
 * goes to OnPickChip, and its inner delete button goes to OnDeleteChip. Selection drives the fill
 * style, the outline and the delete button, while IsCompany picks the person or building icon.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class BusinessCardEditorSheet : UserControl
{
    private Button BuildCardChip()
    {
        var chip = new Button();
        chip.Classes.Add("bcPlain");
        chip.Click += OnPickChip;

        var chipContent = new Panel();
        chip.Content = chipContent;

        var fill = new Border();
        chipContent.Children.Add(fill);
        fill.Classes.Add("bcChipFill");
        // The fill carries the sel class only while IsSelected is true, letting styles recolour it
        // without rebuilding the chip.
        fill.BindClass("sel", new Binding("IsSelected"), null);

        var stroke = new Border();
        chipContent.Children.Add(stroke);
        stroke.Classes.Add("bcChipStroke");
        // The stroke is drawn over the fill, so the outline appears only on the selected chip.
        stroke.Bind(IsVisibleProperty, new Binding("IsSelected"));

        var row = new StackPanel();
        chipContent.Children.Add(row);
        row.Orientation = Orientation.Horizontal;
        row.Spacing = 6.0;
        row.Margin = new Thickness(10.0, 6.0, 10.0, 6.0);

        var personHost = new Panel();
        row.Children.Add(personHost);
        personHost.Width = 11.0;
        personHost.Height = 11.0;
        personHost.VerticalAlignment = VerticalAlignment.Center;
        // The negated binding pairs with the IsCompany binding below, so for a boolean value
        // exactly one of the two icon hosts is visible.
        personHost.Bind(IsVisibleProperty, new Binding("!IsCompany"));

        var personIcon = new LanreraIcon();
        personHost.Children.Add(personIcon);
        // Resource observables keep the icon's geometry and brush following later resource
        // changes, such as a theme switch.
        personIcon.Bind(LanreraIcon.DataProperty, personIcon.GetResourceObservable("LanreraIcon.Sf.PersonFill"));
        personIcon.Size = 11.5;
        personIcon.Bind(LanreraIcon.BrushProperty, personIcon.GetResourceObservable("LanreraSystemLabelBrush"));
        personIcon.HorizontalAlignment = HorizontalAlignment.Center;
        personIcon.VerticalAlignment = VerticalAlignment.Center;

        var companyHost = new Panel();
        row.Children.Add(companyHost);
        companyHost.Width = 13.0;
        companyHost.Height = 15.0;
        companyHost.VerticalAlignment = VerticalAlignment.Center;
        companyHost.Bind(IsVisibleProperty, new Binding("IsCompany"));

        var companyIcon = new LanreraIcon();
        companyHost.Children.Add(companyIcon);
        companyIcon.Bind(LanreraIcon.DataProperty, companyIcon.GetResourceObservable("LanreraIcon.Building2"));
        companyIcon.Size = 14.0;
        companyIcon.Bind(LanreraIcon.BrushProperty, companyIcon.GetResourceObservable("LanreraSystemLabelBrush"));
        companyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        companyIcon.VerticalAlignment = VerticalAlignment.Center;

        var name = new TextBlock();
        row.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Card.Name")
        {
            Converter = this.FindResource("CardNameConv") as IValueConverter
        });
        name.Classes.Add("bcPrimary");
        name.FontSize = 10.0;
        name.LineHeight = 13.0;
        // A single line keeps every chip the same height whatever the card name.
        name.MaxLines = 1;
        name.VerticalAlignment = VerticalAlignment.Center;

        var delete = new Button();
        row.Children.Add(delete);
        delete.Classes.Add("bcPlain");
        delete.VerticalAlignment = VerticalAlignment.Center;
        // Delete is offered only on the selected chip, so a card must be picked before it can be
        // removed.
        delete.Bind(IsVisibleProperty, new Binding("IsSelected"));
        delete.Click += OnDeleteChip;

        var deleteHost = new Panel();
        delete.Content = deleteHost;
        deleteHost.Width = 12.0;
        deleteHost.Height = 12.0;

        var deleteIcon = new LanreraIcon();
        deleteHost.Children.Add(deleteIcon);
        deleteIcon.Bind(LanreraIcon.DataProperty, deleteIcon.GetResourceObservable("LanreraIcon.Sf.XmarkCircleFill"));
        deleteIcon.Size = 11.5;
        deleteIcon.Bind(LanreraIcon.BrushProperty, deleteIcon.GetResourceObservable("LanreraSystemRedBrush"));
        deleteIcon.Opacity = 0.8;
        deleteIcon.HorizontalAlignment = HorizontalAlignment.Center;
        deleteIcon.VerticalAlignment = VerticalAlignment.Center;

        return chip;
    }

    /// <summary>
    /// Chip spacing lives here; callers add the chips themselves.
    /// </summary>
    private static StackPanel BuildChipPanel()
    {
        var panel = new StackPanel();
        panel.Orientation = Orientation.Horizontal;
        panel.Spacing = 8.0;

        return panel;
    }
}
