/*
 * Builds, in code, the row shown for one pending invitation: a round clock badge on the left, a
 * pending pill with revoke and resend buttons docked right, and the email filling the remaining
 * width. The row's own data context is the invitation item, so the email and both command
 * parameters bind to it directly. Labels, revoke visibility and commands come from the enclosing
 * ItemsControl's data context through SectionBinding, and every brush comes from a resource key
 * through BindResource.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SymbolIcon = Lanrera.Avalonia.Controls.SymbolIcon;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    private static Control BuildPendingInvitationRow()
    {
        // With LastChildFill, the last child added gets the leftover width, so emailText must stay
        // the final child.
        var row = new DockPanel { LastChildFill = true };

        // A radius of 17, half the 34-pixel size, turns the border into a circle.
        var iconBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17)
        };
        DockPanel.SetDock(iconBadge, Dock.Left);
        BindResource(iconBadge, Border.BackgroundProperty, "OrgSecondary12Brush");

        var clockIcon = new SymbolIcon
        {
            Symbol = "clock.badge",
            PointSize = 12,
            FallbackSize = 14.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(clockIcon, SymbolIcon.BrushProperty, "LanreraSystemSecondaryLabelBrush");
        iconBadge.Child = clockIcon;
        row.Children.Add(iconBadge);

        // A radius of 999 exceeds half of any realistic height here, so the ends round into a pill
        // whatever the text length.
        var pendingBadge = new Border
        {
            Margin = new Thickness(12, 0, 0, 0),
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Right-docked children stack inward in the order they are added: this pill sits at the
        // far right, revoke goes to its left, and resend goes left of revoke.
        DockPanel.SetDock(pendingBadge, Dock.Right);
        BindResource(pendingBadge, Border.BackgroundProperty, "OrgOrange16Brush");

        var pendingText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        pendingText.Bind(TextBlock.TextProperty, SectionBinding("PendingBadgeText"));
        BindResource(pendingText, TextBlock.ForegroundProperty, "LanreraSystemOrangeBrush");
        pendingBadge.Child = pendingText;
        row.Children.Add(pendingBadge);

        var revokeButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        DockPanel.SetDock(revokeButton, Dock.Right);
        revokeButton.Classes.Add("macPlain");
        revokeButton.Classes.Add("orgPlain");
        // Only revoke is tied to CanManageInvitations; resend has no visibility binding, so it
        // shows regardless of that flag.
        revokeButton.Bind(Visual.IsVisibleProperty, SectionBinding("CanManageInvitations"));
        revokeButton.Bind(Button.CommandProperty, SectionBinding("RevokeInvitationCommand"));
        // A Binding with no path yields the DataContext itself, so the command receives the
        // invitation item this row represents.
        revokeButton.Bind(Button.CommandParameterProperty, new Binding());

        var revokeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        revokeText.Bind(TextBlock.TextProperty, SectionBinding("RevokeLabel"));
        BindResource(revokeText, TextBlock.ForegroundProperty, "LanreraDestructiveBrush");
        revokeButton.Content = revokeText;
        row.Children.Add(revokeButton);

        var resendButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        DockPanel.SetDock(resendButton, Dock.Right);
        resendButton.Classes.Add("macPlain");
        resendButton.Classes.Add("orgPlain");
        resendButton.Bind(Button.CommandProperty, SectionBinding("ResendInvitationCommand"));
        resendButton.Bind(Button.CommandParameterProperty, new Binding());

        var resendPill = new Border
        {
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(999)
        };
        BindResource(resendPill, Border.BackgroundProperty, "LanreraSemanticAccentTint12Brush");

        var resendContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };

        // The fixed 11 by 11.5 panel gives the send icon a set slot beside its label.
        var iconHost = new Panel
        {
            Width = 11,
            Height = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        var sendIcon = new SymbolIcon
        {
            Symbol = "paperplane",
            PointSize = 9,
            Weight = SymbolWeight.Semibold,
            FallbackSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(sendIcon, SymbolIcon.BrushProperty, "LanreraSemanticAccentBrush");
        iconHost.Children.Add(sendIcon);
        resendContent.Children.Add(iconHost);

        var resendText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        resendText.Bind(TextBlock.TextProperty, SectionBinding("ResendLabel"));
        BindResource(resendText, TextBlock.ForegroundProperty, "LanreraSemanticAccentBrush");
        resendContent.Children.Add(resendText);

        resendPill.Child = resendContent;
        resendButton.Content = resendPill;
        row.Children.Add(resendButton);

        // NoWrap, one line and CharacterEllipsis together cut a long address with an ellipsis
        // inside the fill width instead of growing the row.
        var emailText = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        emailText.Bind(TextBlock.TextProperty, new Binding("Email"));
        BindResource(emailText, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");
        row.Children.Add(emailText);

        return row;
    }

    /// <summary>
    /// For example, "RevokeLabel" becomes "DataContext.RevokeLabel", read from the nearest
    /// ItemsControl ancestor; the binding resolves only once the row sits in the visual tree under
    /// one.
    /// </summary>
    private static Binding SectionBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and pushes a new
    /// value when that resource changes, so bound brushes follow later changes such as a theme
    /// switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
