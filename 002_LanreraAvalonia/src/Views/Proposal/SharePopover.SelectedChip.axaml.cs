/*
 * Builds in code the visual tree for one selected-recipient chip: a stretched plain button holding
 * a bordered panel that layers a ring under a row of avatar, remove button and trimmed label.
 * Text, tooltip and the showEmail class come from bindings on the inherited DataContext, while
 * brushes and icon data follow theme resources. Tapping the chip runs OnSelectedChipTap, and the
 * inner remove button runs OnRemoveSelectedClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Proposal;

public partial class SharePopover : UserControl
{
    private Control BuildSelectedChip()
    {
        var chipButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        chipButton.Classes.Add("shPlain");
        chipButton.Click += OnSelectedChipTap;
        chipButton.Bind(ToolTip.TipProperty, new Binding("TipText"));

        var chip = new Border();
        chipButton.Content = chip;
        chip.Classes.Add("shSelChip");
        // The showEmail class is toggled on chip, ring and label from the same ShowingEmail value, so
        // their styles switch together.
        chip.BindClass("showEmail", new Binding("ShowingEmail"), null);

        // A plain Panel stacks its children in one cell, so the ring added first draws beneath the
        // dock row.
        var chipPanel = new Panel();
        chip.Child = chipPanel;

        var ring = new Border();
        chipPanel.Children.Add(ring);
        ring.Classes.Add("shSelRing");
        ring.BindClass("showEmail", new Binding("ShowingEmail"), null);

        var dock = new DockPanel();
        chipPanel.Children.Add(dock);

        var avatar = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        dock.Children.Add(avatar);
        DockPanel.SetDock(avatar, Dock.Left);

        var avatarCircle = new Ellipse();
        avatar.Children.Add(avatarCircle);
        // GetResourceObservable keeps the fill in step with resource changes, such as a theme
        // switch, whereas the opacity mask is looked up once and becomes null if the resource is
        // missing or not an IBrush.
        avatarCircle.Bind(Shape.FillProperty, avatarCircle.GetResourceObservable("LanreraSystemBlueBrush"));
        avatarCircle.OpacityMask = this.FindResource("ShAvatarMask60") as IBrush;

        var initial = new TextBlock();
        avatar.Children.Add(initial);
        initial.Classes.Add("shInitial");
        initial.Bind(TextBlock.TextProperty, new Binding("Initial"));
        initial.FontSize = 9;
        initial.LineHeight = 11;

        // Docked right and added before the label, so it keeps its place at the row's end.
        var removeButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        dock.Children.Add(removeButton);
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("shPlain");
        removeButton.Click += OnRemoveSelectedClick;

        var removePanel = new Panel
        {
            Width = 16,
            Height = 16
        };
        removeButton.Content = removePanel;

        var removeIcon = new LanreraIcon();
        removePanel.Children.Add(removeIcon);
        // Icon geometry and brush are both resource-bound, so they update with the theme like the
        // avatar fill.
        removeIcon.Bind(LanreraIcon.DataProperty, removeIcon.GetResourceObservable("LanreraIcon.Sf.XmarkCircleFill"));
        removeIcon.Size = 16;
        removeIcon.Bind(LanreraIcon.BrushProperty, removeIcon.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        removeIcon.Opacity = 0.7;
        removeIcon.HorizontalAlignment = HorizontalAlignment.Center;
        removeIcon.VerticalAlignment = VerticalAlignment.Center;

        // Added last, so DockPanel's default last-child fill gives the label all the width between
        // avatar and remove button, and long text is cut with an ellipsis.
        var label = new TextBlock();
        dock.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 12;
        label.FontWeight = FontWeight.Medium;
        label.LineHeight = 15;
        label.Margin = new Thickness(6, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Classes.Add("shSelLabel");
        label.BindClass("showEmail", new Binding("ShowingEmail"), null);

        // Bindings resolve against the chip's inherited DataContext, a ShareRowItem: TipText,
        // ShowingEmail, Initial and Label.
        return chipButton;
    }
}
