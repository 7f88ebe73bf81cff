/*
 * Builds in code the visual tree for one row of the connected-accounts list. Per-account values
 * such as IsPrimary, Email and IsReauthRequired bind to the row's own DataContext, the account
 * item. Shared texts, commands and sets bind through Vm to the DataContext of the nearest ancestor
 * ItemsControl. Colors and icons come from BindResource and TintBrush as resource observables, so
 * they follow resource changes after the row is built. Paired controls with opposite visibility
 * bindings share a slot, so each account state shows only its own avatar, actions and badges.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.EmailList;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>Preferences overlay shell.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Every Vm binding uses this to climb from a row control to the enclosing ItemsControl, whose
    /// DataContext is the list's view model rather than the account item. It holds no state, so one
    /// static instance serves all rows.
    /// </summary>
    private static readonly RelativeSource ItemsHost = new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) };
    /// <summary>
    /// CapsuleLabel uses this to read the Foreground of the button that hosts the label.
    /// </summary>
    private static readonly RelativeSource ButtonHost = new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) };

    /// <summary>Row template for one connected mail account.</summary>
    internal IDataTemplate AccountRowTemplate => new FuncDataTemplate<object>((_, _) => BuildAccountRow());

    /// <summary>
    /// The template lambda ignores both the item and the name scope, so each use builds a fresh
    /// tree. The AccountRowTemplate getter also creates a new template on each access. The item
    /// reaches these controls only as the DataContext that Avalonia assigns to the returned root.
    /// </summary>
    private Control BuildAccountRow()
    {
        var row = new StackPanel();

        // A 1-pixel line that shows only above non-primary rows. The leading "!" in the binding
        // path negates the bool.
        var divider = new Border { Height = 1 };
        BindResource(divider, Border.BackgroundProperty, "LanreraRowDividerBrush");
        divider.Bind(Visual.IsVisibleProperty, new Binding("!IsPrimary"));
        row.Children.Add(divider);

        // With LastChildFill, the last child added (details) takes the leftover width, so every
        // right-docked button must be added before it. Right-docked children stack from the right
        // edge inward in the order they are added: sign out or remove sits outermost, then team,
        // status, OAuth actions and password actions.
        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(2, 16, 2, 16) };
        row.Children.Add(dock);

        // Avatar: crown for the primary account, initial for the others.
        var avatar = new Panel { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(avatar, Dock.Left);

        // The crown disc and the initial disc overlap in the same 40×40 Panel. Their IsPrimary and
        // !IsPrimary bindings make exactly one of them visible.
        var crownDisc = new Border { CornerRadius = new CornerRadius(11) };
        BindResource(crownDisc, Border.BackgroundProperty, "LanreraAccentHeroGradientBrush");
        crownDisc.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
        crownDisc.Child = new SymbolIcon
        {
            Symbol = "crown.fill",
            PointSize = 17,
            Weight = SymbolWeight.Semibold,
            FallbackSize = 25,
            FallbackFilled = true,
            Brush = new ImmutableSolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatar.Children.Add(crownDisc);

        var initialDisc = new Border { CornerRadius = new CornerRadius(11) };
        BindResource(initialDisc, Border.BackgroundProperty, "LanreraAvatarSecondaryBrush");
        initialDisc.Bind(Visual.IsVisibleProperty, new Binding("!IsPrimary"));
        var initial = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The converter is looked up once, at build time. If InitialConv is missing or is not an
        // IValueConverter, `as` yields null and the Email text is shown unconverted.
        initial.Bind(TextBlock.TextProperty, new Binding("Email") { Converter = this.FindResource("InitialConv") as IValueConverter });
        BindResource(initial, TextBlock.ForegroundProperty, "LanreraTextBrush");
        initialDisc.Child = initial;
        avatar.Children.Add(initialDisc);
        dock.Children.Add(avatar);

        // Sign out is for the primary account and remove is for the others. Their opposite
        // visibility bindings let both occupy the outermost right slot.
        var signOut = CapsuleButton("destructiveTint");
        DockPanel.SetDock(signOut, Dock.Right);
        signOut.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
        signOut.Bind(Button.CommandProperty, Vm("LogoutCommand"));
        signOut.Bind(ToolTip.TipProperty, Vm("LogoutHelpText"));
        signOut.Content = CapsuleLabel(17.5, 15, "LanreraIcon.DoorArrowRight", 16, "SignOutText");
        dock.Children.Add(signOut);

        var remove = CapsuleButton("destructiveTint");
        DockPanel.SetDock(remove, Dock.Right);
        // Only this button gets a fixed height; the other capsules size to their content.
        remove.Height = 31.5;
        remove.Bind(Visual.IsVisibleProperty, new Binding("!IsPrimary"));
        remove.Bind(Button.CommandProperty, Vm("UnlinkCommand"));
        // An empty binding path passes the account item itself as the command parameter. The
        // remove, status, reauthorize, refresh and re-enter password commands all receive this.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.Bind(ToolTip.TipProperty, Vm("RemoveHelpText"));
        remove.Content = CapsuleLabel(14, 15.5, "LanreraIcon.Trash", 14, "UnlinkText");
        dock.Children.Add(remove);

        var team = CapsuleButton("semanticTint");
        DockPanel.SetDock(team, Dock.Right);
        team.Bind(Button.CommandProperty, Vm("Org.PromoteToOrgCommand"));
        // Unlike the other actions, the team command receives only the Email string, not the whole
        // item.
        team.Bind(Button.CommandParameterProperty, new Binding("Email"));
        team.Bind(ToolTip.TipProperty, Vm("PromoteToOrgText"));
        // Visibility is recomputed whenever either the row's Email or the view model's
        // Org.PromotableEmails changes, with EmailInSetConv receiving the two values in that
        // order.
        team.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = EmailInSetConv,
            Bindings = { new Binding("Email"), Vm("Org.PromotableEmails") },
        });
        team.Content = CapsuleLabel(25.5, 14, "LanreraIcon.Sf.Person3Fill", 22, "PromoteToOrgText");
        dock.Children.Add(team);

        var statusAction = CapsuleButton("secondaryTint");
        DockPanel.SetDock(statusAction, Dock.Right);
        // The label text comes from the account's own MailboxLoginLabel, not from the view model.
        statusAction.Bind(Visual.IsVisibleProperty, new Binding("CanToggleMailboxLogin"));
        statusAction.Bind(Button.CommandProperty, Vm("ToggleMailboxLoginCommand"));
        statusAction.Bind(Button.CommandParameterProperty, new Binding());
        statusAction.Bind(ToolTip.TipProperty, Vm("MailboxLoginHelpText"));
        var statusLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusLabel.Bind(TextBlock.TextProperty, new Binding("MailboxLoginLabel"));
        statusAction.Content = statusLabel;
        dock.Children.Add(statusAction);

        // The visibility rules split the auth buttons by account type. An OAuth account shows
        // exactly one of reauthorize or refresh, depending on IsReauthRequired. A password account
        // shows re-enter password only while IsReauthRequired is true.
        var oauthActions = new Panel();
        // Both OAuth buttons run ReauthCommand with the same parameter. Only tint, icon, tooltip
        // and label differ between them.
        DockPanel.SetDock(oauthActions, Dock.Right);
        oauthActions.Bind(Visual.IsVisibleProperty, new Binding("CanReconnect"));

        var reauthorize = CapsuleButton("accentTint");
        reauthorize.Bind(Visual.IsVisibleProperty, new Binding("IsReauthRequired"));
        reauthorize.Bind(Button.CommandProperty, Vm("ReauthCommand"));
        reauthorize.Bind(Button.CommandParameterProperty, new Binding());
        reauthorize.Bind(ToolTip.TipProperty, Vm("ReauthHelpText"));
        reauthorize.Content = CapsuleLabel(15, 14.5, "LanreraIcon.ArrowCirclePath", 15, "ReauthText");
        oauthActions.Children.Add(reauthorize);

        var refreshAuth = CapsuleButton("secondaryTint");
        // When CanReconnect is true, this button and reauthorize fill the same Panel slot, and
        // IsReauthRequired picks which one is visible.
        refreshAuth.Bind(Visual.IsVisibleProperty, new Binding("!IsReauthRequired"));
        refreshAuth.Bind(Button.CommandProperty, Vm("ReauthCommand"));
        refreshAuth.Bind(Button.CommandParameterProperty, new Binding());
        refreshAuth.Bind(ToolTip.TipProperty, Vm("GrantPermissionHelpText"));
        refreshAuth.Content = CapsuleLabel(13.5, 14, "LanreraIcon.Sf.CheckmarkShield", 14, "GrantPermissionText");
        oauthActions.Children.Add(refreshAuth);
        dock.Children.Add(oauthActions);

        var passwordActions = new Panel();
        DockPanel.SetDock(passwordActions, Dock.Right);
        // The outer panel gates on IsReauthRequired and the inner button gates on !CanReconnect. Both must
        // hold for the button to appear.
        passwordActions.Bind(Visual.IsVisibleProperty, new Binding("IsReauthRequired"));

        var reenterPassword = CapsuleButton("accentTint");
        reenterPassword.Bind(Visual.IsVisibleProperty, new Binding("!CanReconnect"));
        reenterPassword.Bind(Button.CommandProperty, Vm("ReconnectCustomCommand"));
        reenterPassword.Bind(Button.CommandParameterProperty, new Binding());
        reenterPassword.Bind(ToolTip.TipProperty, Vm("ReconnectCustomHelpText"));
        reenterPassword.Content = CapsuleLabel(15, 14.5, "LanreraIcon.ArrowCirclePath", 15, "ReconnectCustomText");
        passwordActions.Children.Add(reenterPassword);
        dock.Children.Add(passwordActions);

        // Address, role and badges fill the rest of the row.
        var details = new StackPanel { Margin = new Thickness(14, 0, 30, 0), VerticalAlignment = VerticalAlignment.Center };

        // Middle-ellipsis trimming keeps both the start and the domain end of a long address
        // visible on the single line.
        var address = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = MiddleEllipsisTrimming.Instance,
        };
        BindResource(address, TextBlock.ForegroundProperty, "LanreraTextBrush");
        // CoalesceConv receives Email first and Name second, and its result becomes the single
        // line of text.
        address.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = CoalesceConv,
            Bindings = { new Binding("Email"), new Binding("Name") },
        });
        details.Children.Add(address);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

        // The primary and secondary labels overlap by visibility, so exactly one role caption
        // appears before the badges.
        var primaryLabel = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        primaryLabel.Bind(TextBlock.TextProperty, Vm("PrimaryBadgeText"));
        BindResource(primaryLabel, TextBlock.ForegroundProperty, "LanreraAccentBrush");
        primaryLabel.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
        meta.Children.Add(primaryLabel);

        var secondaryLabel = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        secondaryLabel.Bind(TextBlock.TextProperty, Vm("LinkedRoleText"));
        BindResource(secondaryLabel, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        secondaryLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsPrimary"));
        meta.Children.Add(secondaryLabel);

        // Each provider badge is always added. Its visibility comes from comparing
        // AccountKindBadge with its own kind string, and that same string is the badge's label
        // text.
        meta.Children.Add(ProviderBadge("Gmail", "LanreraWf.Red", "LanreraWfRedBrush"));
        meta.Children.Add(ProviderBadge("Outlook", "LanreraWf.Blue", "LanreraWfBlueBrush"));
        meta.Children.Add(ProviderBadge("Microsoft 365", "LanreraWf.Indigo", "LanreraWfIndigoTextBrush"));

        // The warning badge uses an 18% tint of LanreraWarning as its background, slightly
        // stronger than the 16% used by provider badges.
        var reauthBadge = Badge(8);
        reauthBadge.Bind(ToolTip.TipProperty, Vm("ReauthHelpText"));
        reauthBadge.Bind(Visual.IsVisibleProperty, new Binding("IsReauthRequired"));
        reauthBadge.Background = TintBrush(reauthBadge, "LanreraWarning", 0.18);
        var reauthContent = new StackPanel { Orientation = Orientation.Horizontal };
        var warningIcon = new LanreraIcon
        {
            Size = 10,
            Filled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        BindResource(warningIcon, LanreraIcon.DataProperty, "LanreraIcon.ExclamationTriangle");
        BindResource(warningIcon, LanreraIcon.BrushProperty, "LanreraWarningBrush");
        reauthContent.Children.Add(warningIcon);
        var warningText = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        warningText.Bind(TextBlock.TextProperty, Vm("ReauthRequiredText"));
        ApplyCaptionSize(warningText);
        BindResource(warningText, TextBlock.ForegroundProperty, "LanreraWarningBrush");
        reauthContent.Children.Add(warningText);
        reauthBadge.Child = reauthContent;
        meta.Children.Add(reauthBadge);

        // A radius of 999 is far beyond the badge's height, which gives the verified badge fully
        // rounded ends. The other badges use radius 8.
        var verifiedBadge = Badge(999);
        BindResource(verifiedBadge, Border.BackgroundProperty, "SettingsGreen14Brush");
        verifiedBadge.Bind(ToolTip.TipProperty, Vm("PermissionsGrantedHelpText"));
        verifiedBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowsPermissionsGranted"));
        var verifiedContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var sealFrame = new Panel { Width = 12.5, Height = 12.5, VerticalAlignment = VerticalAlignment.Center };
        var seal = new SymbolIcon
        {
            Symbol = "checkmark.seal.fill",
            PointSize = 10,
            FallbackSize = 11.3,
            FallbackFilled = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(seal, SymbolIcon.BrushProperty, "LanreraSystemGreenBrush");
        sealFrame.Children.Add(seal);
        verifiedContent.Children.Add(sealFrame);
        var verifiedText = new TextBlock { FontSize = 10, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
        verifiedText.Bind(TextBlock.TextProperty, Vm("PermissionsGrantedText"));
        BindResource(verifiedText, TextBlock.ForegroundProperty, "LanreraSystemGreenBrush");
        verifiedContent.Children.Add(verifiedText);
        verifiedBadge.Child = verifiedContent;
        meta.Children.Add(verifiedBadge);

        details.Children.Add(meta);
        dock.Children.Add(details);

        return row;
    }

    /// <summary>
    /// Builds one provider badge. tintKey must name a Color resource, because TintBrush binds it to
    /// a brush color. textBrushKey must name a brush resource for the label foreground.
    /// </summary>
    private Border ProviderBadge(string kind, string tintKey, string textBrushKey)
    {
        var badge = Badge(8);
        badge.Bind(ToolTip.TipProperty, new Binding("AccountKindTooltip"));
        badge.Bind(Visual.IsVisibleProperty, new Binding("AccountKindBadge")
        {
            Converter = this.FindResource("KindEqConv") as IValueConverter,
            ConverterParameter = kind,
        });
        badge.Background = TintBrush(badge, tintKey, 0.16);
        var label = new TextBlock { Text = kind, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        ApplyCaptionSize(label);
        BindResource(label, TextBlock.ForegroundProperty, textBrushKey);
        badge.Child = label;
        return badge;
    }

    /// <summary>
    /// The resource is read once, not bound, so a later change to LanreraFontSize.Caption does not
    /// resize existing text. If the key is missing or its value is not a double, the TextBlock
    /// keeps its default size.
    /// </summary>
    private void ApplyCaptionSize(TextBlock text)
    {
        if (this.FindResource("LanreraFontSize.Caption") is double size)
            text.FontSize = size;
    }

    /// <summary>
    /// The left margin of 8 spaces consecutive badges in the horizontal meta stack. A new Border is
    /// created per call, so badges never share an instance.
    /// </summary>
    private static Border Badge(double radius) => new()
    {
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(8, 3, 8, 3),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Opacity is set on the brush, so the bound color's own alpha is kept and then scaled. For
    /// example, an opaque color with 0.16 gives a 16% wash. The color resource is resolved from
    /// host's position in the tree and updates if the resource changes. Each call returns its own
    /// brush.
    /// </summary>
    private static SolidColorBrush TintBrush(Control host, string colorKey, double opacity)
    {
        var brush = new SolidColorBrush { Opacity = opacity };
        brush.Bind(SolidColorBrush.ColorProperty, host.GetResourceObservable(colorKey));
        return brush;
    }

    /// <summary>
    /// Appearance is left to styles that select on the macCapsule class plus one tint class. The
    /// left margin of 14 separates adjacent capsules in the dock.
    /// </summary>
    private static Button CapsuleButton(string tint)
    {
        var button = new Button { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Classes.Add("macCapsule");
        button.Classes.Add(tint);
        return button;
    }

    /// <summary>
    /// width and height fix the icon's frame independently of iconSize, so glyphs of different
    /// shapes line up with their labels. For example, the trash icon gets 14×15.5 around a size-14
    /// glyph. labelPath is a view-model path resolved through Vm.
    /// </summary>
    private static StackPanel CapsuleLabel(double width, double height, string iconKey, double iconSize, string labelPath)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var frame = new Panel { Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center };
        var icon = new LanreraIcon
        {
            Size = iconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(icon, LanreraIcon.DataProperty, iconKey);
        // The icon takes the hosting button's Foreground, so it changes color with whatever the
        // tint class styles set on that button.
        icon.Bind(LanreraIcon.BrushProperty, new Binding("Foreground") { RelativeSource = ButtonHost });
        frame.Children.Add(icon);
        content.Children.Add(frame);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, Vm(labelPath));
        content.Children.Add(label);

        return content;
    }

    /// <summary>
    /// Prefixes the path with DataContext and roots it at the nearest ItemsControl. For example,
    /// Vm("Org.PromotableEmails") reads ItemsControl.DataContext.Org.PromotableEmails.
    /// </summary>
    private static Binding Vm(string path) => new("DataContext." + path) { RelativeSource = ItemsHost };

    /// <summary>
    /// The resource is looked up from the control's own place in the tree, so the binding resolves
    /// once the row is attached, and it follows later changes to that resource.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
