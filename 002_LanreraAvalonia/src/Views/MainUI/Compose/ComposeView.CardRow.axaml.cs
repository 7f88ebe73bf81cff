/*
 * Builds the visual tree for one converted card row in the compose view in code, with each shown
 * value bound by path to the row's data context instead of being set directly.
 * CreateConvertedCardItem wraps a bordered horizontal row in a tap button: a 36-pixel badge slot,
 * a name and card-number column, a selection check and a delete button. Brushes and icon geometry
 * come through BindResource, which ties each property to a named resource so it follows resource
 * changes. Taps and deletes go to the class's OnCardTapped and OnDeleteCardClick handlers.
 */
namespace Lanrera.Avalonia.Views.MainUI.Compose;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Media;

using Lanrera.Avalonia.Controls;

public partial class ComposeView : UserControl
{
    /// <summary>
    /// The bindings name only paths such as IsSelected or Name, so they resolve against whatever
    /// DataContext the returned control receives. Building the tree does not need an item.
    /// </summary>
    private Control CreateConvertedCardItem()
    {
        var cardButton = new Button();
        cardButton.Classes.Add("rowTap");
        cardButton.Click += OnCardTapped;

        var cardBody = new Border();
        cardBody.Classes.Add("cardBody");
        // Adds the "sel" class to the body while IsSelected is true and removes it when false, so
        // styles can restyle a selected card.
        cardBody.BindClass("sel", new Binding("IsSelected"), null);
        cardButton.Content = cardBody;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        cardBody.Child = row;

        // The three badge borders below are all children of this plain Panel and share its 36x36
        // box. If more than one of IsOfficial, IsOwn and HasAvatar is true, the later child draws
        // on top: the avatar covers the own badge, which covers the official one. If all are
        // false, the slot stays empty but still takes its width.
        var badge = new Panel { Width = 36, Height = 36 };
        row.Children.Add(badge);

        var officialBadge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6, 6, 6, 6)
        };
        BindResource(officialBadge, Border.BackgroundProperty, "LanreraSystemOrangeTint10Brush");
        officialBadge.Bind(Visual.IsVisibleProperty, new Binding("IsOfficial"));
        badge.Children.Add(officialBadge);

        var officialIcon = new LanreraIcon
        {
            Size = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(officialIcon, LanreraIcon.BrushProperty, "LanreraSystemOrangeBrush");
        BindResource(officialIcon, LanreraIcon.DataProperty, "LanreraIcon.Person");
        officialBadge.Child = officialIcon;

        var ownBadge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6, 6, 6, 6)
        };
        BindResource(ownBadge, Border.BackgroundProperty, "LanreraSystemBlueTint10Brush");
        ownBadge.Bind(Visual.IsVisibleProperty, new Binding("IsOwn"));
        badge.Children.Add(ownBadge);

        var ownIcon = new LanreraIcon
        {
            Size = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(ownIcon, LanreraIcon.BrushProperty, "LanreraSystemBlueBrush");
        BindResource(ownIcon, LanreraIcon.DataProperty, "LanreraIcon.Building");
        ownBadge.Child = ownIcon;

        // ClipToBounds makes the image respect the rounded corners. Without it, UniformToFill
        // would spill the cropped overflow past the border.
        var avatarBadge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            ClipToBounds = true
        };
        avatarBadge.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));
        badge.Children.Add(avatarBadge);

        var avatar = new Image();
        avatar.Bind(Image.SourceProperty, new Binding("Avatar"));
        avatar.Stretch = Stretch.UniformToFill;
        avatarBadge.Child = avatar;

        var details = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(details);

        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        details.Children.Add(titleLine);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "LanreraTextBrush");
        name.FontSize = 11;
        name.FontWeight = FontWeight.Medium;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // The 120-pixel cap keeps a long name from pushing the check and delete icons aside.
        // CharacterEllipsis shortens the overflow with an ellipsis.
        name.MaxWidth = 120;
        titleLine.Children.Add(name);

        var featuredIcon = new LanreraIcon();
        BindResource(featuredIcon, LanreraIcon.DataProperty, "LanreraIcon.Sf.StarFill");
        featuredIcon.Size = 8;
        featuredIcon.Margin = new Thickness(4, 0, 0, 0);
        featuredIcon.VerticalAlignment = VerticalAlignment.Center;
        BindResource(featuredIcon, LanreraIcon.BrushProperty, "LanreraSystemYellowBrush");
        // The star only appears after the name when IsFeatured is true. When it is hidden it takes
        // no space, so the title line shrinks to the name alone.
        featuredIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFeatured"));
        titleLine.Children.Add(featuredIcon);

        var cardNumber = new TextBlock();
        cardNumber.Bind(TextBlock.TextProperty, new Binding("CardNumberDisplay"));
        cardNumber.Classes.Add("footnote");
        details.Children.Add(cardNumber);

        var selectedIcon = new LanreraIcon();
        BindResource(selectedIcon, LanreraIcon.DataProperty, "LanreraIcon.CheckCircle");
        selectedIcon.Size = 16;
        selectedIcon.Margin = new Thickness(10, 0, 0, 0);
        selectedIcon.VerticalAlignment = VerticalAlignment.Center;
        BindResource(selectedIcon, LanreraIcon.BrushProperty, "LanreraPositiveBrush");
        // The check and the delete button below switch on the same flag with opposite senses. A
        // selected row shows the check, and an unselected row shows the trash button in that spot.
        selectedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        row.Children.Add(selectedIcon);

        var deleteButton = new Button();
        deleteButton.Classes.Add("macPlain");
        deleteButton.Padding = new Thickness(0, 0, 0, 0);
        deleteButton.Margin = new Thickness(10, 0, 0, 0);
        deleteButton.MinHeight = 16;
        deleteButton.Opacity = 0.6;
        deleteButton.Click += OnDeleteCardClick;
        // The leading "!" negates the bound value, so the button is hidden exactly while
        // IsSelected is true.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsSelected"));
        row.Children.Add(deleteButton);

        var deleteIcon = new LanreraIcon();
        BindResource(deleteIcon, LanreraIcon.DataProperty, "LanreraIcon.Trash");
        deleteIcon.Size = 12;
        BindResource(deleteIcon, LanreraIcon.BrushProperty, "LanreraDestructiveBrush");
        deleteButton.Content = deleteIcon;

        return cardButton;
    }

    /// <summary>
    /// GetResourceObservable pushes the resource's current value and each later change. The
    /// property therefore picks up the value once the resource can be looked up from the control's
    /// position, and it updates when the resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
