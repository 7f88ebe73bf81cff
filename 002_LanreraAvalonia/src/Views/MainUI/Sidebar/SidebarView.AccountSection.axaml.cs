/*
 * Builds, in code, one account's block of the sidebar: a header row with the account title and
 * expand chevron, a provider badge and a color-dot toggle, plus a body holding folder lists and
 * either a labels or a categories section. Each piece binds by path to the inherited DataContext,
 * and the host also receives that same DataContext through its SectionProperty. Named controls go
 * into a NameScope attached to the host, so they can be found by name inside that section. The
 * label and category forms share BuildCreatePopup, which differs between them only in the binding
 * paths it is given. Theme brushes, icons and templates are attached through BindResource.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Services;
using Lanrera.Avalonia.Theme.Customization;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// Entry point for the section. It creates the host and its scope first, then hands the scope
    /// to the header and body builders so they can register their named controls into it. The
    /// finished tree is returned as the host.
    /// </summary>
    private Control BuildAccountSection()
    {
        // Each call gets its own scope, so every section built this way can register the same
        // names ("AccountHeaderRow", "NewLabelInput", and so on) without them meeting in a shared
        // scope.
        var scope = new NameScope();
        var host = new AccountSectionHost { HorizontalAlignment = HorizontalAlignment.Stretch };
        NameScope.SetNameScope(host, scope);
        // A Binding with no path targets the DataContext object itself, so SectionProperty holds
        // the whole section object rather than one of its members.
        host.Bind(AccountSectionHost.SectionProperty, new Binding());

        var sectionPanel = new StackPanel { Spacing = 1 };
        sectionPanel.Children.Add(BuildAccountHeaderRow(scope));
        sectionPanel.Children.Add(BuildAccountBody(scope));
        host.Content = sectionPanel;
        return host;
    }

    /// <summary>
    /// The outer Panel stacks hoverFill and the DockPanel in the same cell. Because hoverFill is
    /// added first, it draws behind the row content. In the dock, the color toggle and the badge
    /// are docked Right in that order, which puts the toggle at the far right edge with the badge
    /// just left of it. The expand button is the last child, so it fills whatever width remains.
    /// </summary>
    private Border BuildAccountHeaderRow(INameScope scope)
    {
        var headerRow = new Border
        {
            Name = "AccountHeaderRow",
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent
        };
        scope.Register("AccountHeaderRow", headerRow);
        headerRow.Classes.Add("accountHeaderRow");

        var hoverFill = new Border { Name = "HeaderHoverFill" };
        scope.Register("HeaderHoverFill", hoverFill);
        hoverFill.Classes.Add("headerHoverFill");

        var colorToggle = BuildAccountColorToggle(scope);
        var headerDock = new DockPanel();
        headerDock.Children.Add(colorToggle);
        headerDock.Children.Add(BuildAccountColorPopup(colorToggle));
        headerDock.Children.Add(BuildProviderBadge());
        headerDock.Children.Add(BuildExpandButton());

        var headerPanel = new Panel();
        headerPanel.Children.Add(hoverFill);
        headerPanel.Children.Add(headerDock);
        headerRow.Child = headerPanel;
        return headerRow;
    }

    private ToggleButton BuildAccountColorToggle(INameScope scope)
    {
        var colorToggle = new ToggleButton
        {
            Name = "AccountColorToggle",
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        scope.Register("AccountColorToggle", colorToggle);
        DockPanel.SetDock(colorToggle, Dock.Right);
        colorToggle.Classes.Add("dotToggle");
        colorToggle.Bind(ToolTip.TipProperty, new Binding("AccountColorHelp"));

        var dot = new Ellipse { Width = 11, Height = 11, StrokeThickness = 0.5 };
        // The converter is looked up once, at build time. If "ArgbBrushConv" is missing or is not
        // an IValueConverter, the `as` cast yields null and AccountDotBrush is bound without
        // conversion.
        dot.Bind(Shape.FillProperty, new Binding("AccountDotBrush")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });
        BindResource(dot, Shape.StrokeProperty, "LanreraNavDotStrokeBrush");
        colorToggle.Content = dot;
        return colorToggle;
    }

    private Popup BuildAccountColorPopup(ToggleButton colorToggle)
    {
        var popup = new Popup
        {
            PlacementTarget = colorToggle,
            Placement = PlacementMode.Right,
            IsLightDismissEnabled = true
        };
        // Popup.IsOpen is bound two-way to the toggle's IsChecked. Checking the toggle opens the
        // popup, and when a light dismiss closes it, false is written back and the toggle
        // unchecks.
        popup.Bind(Popup.IsOpenProperty, new Binding(nameof(ToggleButton.IsChecked))
        {
            Source = colorToggle,
            Mode = BindingMode.TwoWay
        });
        popup.Opened += OnAccountColorPopupOpened;

        var swatches = new LanreraColorSwatchPopover();
        swatches.Classes.Add("inPopover");
        var chrome = new MacPopoverChrome { ArrowEdge = MacPopoverEdge.Left, Child = swatches };
        chrome.Classes.Add("macPopover");
        popup.Child = chrome;
        return popup;
    }

    private Panel BuildProviderBadge()
    {
        // The Transparent background, unlike a null one, makes the whole 12×12 area take pointer
        // input, so the tooltip shows anywhere over the badge and not only over the logo pixels.
        var badge = new Panel
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent
        };
        DockPanel.SetDock(badge, Dock.Right);
        badge.Bind(ToolTip.TipProperty, new Binding("ProviderMarkTip"));
        // The badge shows when at least one of the two flags is true, using BoolConverters.Or.
        // Each logo inside it then has its own flag binding.
        badge.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings = { new Binding("ShowsGoogleMark"), new Binding("ShowsMicrosoftMark") }
        });

        // The Google image is 21.56×22, placed at (1,1) inside a 24×24 canvas. The Viewbox scales
        // that canvas uniformly to fit the 12×12 badge, a factor of 0.5, so the logo ends up about
        // 10.78×11 at (0.5,0.5).
        var googleLogo = new Image
        {
            Source = this.FindResource("GoogleGLogo") as IImage,
            Width = 21.56,
            Height = 22,
            Stretch = Stretch.Fill
        };
        Canvas.SetLeft(googleLogo, 1);
        Canvas.SetTop(googleLogo, 1);
        var googleCanvas = new Canvas { Width = 24, Height = 24 };
        googleCanvas.Children.Add(googleLogo);
        var googleBox = new Viewbox { Stretch = Stretch.Uniform, Child = googleCanvas };
        googleBox.Bind(IsVisibleProperty, new Binding("ShowsGoogleMark"));

        var microsoftLogo = new Image
        {
            Source = this.FindResource("MicrosoftLogo") as IImage,
            Stretch = Stretch.Uniform
        };
        microsoftLogo.Bind(IsVisibleProperty, new Binding("ShowsMicrosoftMark"));

        // A plain Panel overlaps its children, so both logos sit in the same cell. If both flags
        // were true, both images would render on top of each other.
        badge.Children.Add(googleBox);
        badge.Children.Add(microsoftLogo);
        return badge;
    }

    private Button BuildExpandButton()
    {
        var expandButton = new Button();
        expandButton.Classes.Add("navHeader");
        expandButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));

        var chevronSlot = new Panel { Width = 13, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(chevronSlot, Dock.Left);
        // Both chevrons share the 13-wide slot. Their visibility paths are "IsExpanded" and its
        // negation "!IsExpanded", so exactly one of them is shown for any boolean value.
        chevronSlot.Children.Add(CreateChevron("LanreraIcon.ChevronDown", "IsExpanded"));
        chevronSlot.Children.Add(CreateChevron("LanreraIcon.ChevronRight", "!IsExpanded"));

        var title = new TextBlock
        {
            Margin = new Thickness(7, 0, 0, 0),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = MiddleEllipsisTrimming.Instance,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Email"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavTextBrush");

        var content = new DockPanel();
        content.Children.Add(chevronSlot);
        content.Children.Add(title);
        expandButton.Content = content;
        return expandButton;
    }

    /// <summary>
    /// Static helper that needs no instance state. The icon geometry and the brush come from
    /// resource keys, so they follow resource changes, while visibility follows the given binding
    /// path.
    /// </summary>
    private static LanreraIcon CreateChevron(string iconKey, string visibilityPath)
    {
        var chevron = new LanreraIcon { Size = 17.5, StrokeThickness = 1.51 };
        BindResource(chevron, LanreraIcon.DataProperty, iconKey);
        BindResource(chevron, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        chevron.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return chevron;
    }

    private StackPanel BuildAccountBody(INameScope scope)
    {
        // The body starts with IsVisible false, and nothing in this file binds IsVisible on it.
        // Only AnimatedExpand.IsExpandedProperty is tied to the IsExpanded path.
        var body = new StackPanel { Margin = new Thickness(6, 0, 0, 6), Spacing = 1, IsVisible = false };
        body.Bind(AnimatedExpand.IsExpandedProperty, new Binding("IsExpanded"));

        // The template ignores both the item and the name-scope arguments, so each row built by
        // BuildFolderNodeRow gets its data only through the DataContext that the ItemsControl
        // assigns to it.
        var folders = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildFolderItemsPanel),
            ItemTemplate = new FuncDataTemplate<FolderNode>((_, _) => BuildFolderNodeRow())
        };
        folders.Bind(ItemsControl.ItemsSourceProperty, new Binding("Folders"));
        body.Children.Add(folders);

        // Both folder lists are always built. The IMAP list shows only when the account has folders
        // of its own (HasFolderTree), while the standard Folders list has no visibility binding.
        var imapFolders = new ItemsControl { ItemsPanel = new FuncTemplate<Panel>(BuildImapFolderItemsPanel) };
        imapFolders.Bind(ItemsControl.ItemsSourceProperty, new Binding("FolderTree"));
        BindResource(imapFolders, ItemsControl.ItemTemplateProperty, "ImapFolderNodeTemplate");
        imapFolders.Bind(IsVisibleProperty, new Binding("HasFolderTree"));
        body.Children.Add(imapFolders);

        body.Children.Add(BuildLabelsSection(scope));
        body.Children.Add(BuildCategoriesSection(scope));
        return body;
    }

    private StackPanel BuildLabelsSection(INameScope scope)
    {
        var labelsSection = new StackPanel { Spacing = 1 };
        // This section binds to "IsGoogleAccount" and the categories section binds to
        // "!IsGoogleAccount", so for any boolean value exactly one of the two is shown.
        labelsSection.Bind(IsVisibleProperty, new Binding("IsGoogleAccount"));

        // Unlike the categories section, this trigger is a plain Button with a Click handler and
        // no IsChecked binding. The labels popup's IsOpen follows IsCreateLabelOpen, so the
        // button's click does not open the popup directly in this file.
        var createLabelToggle = new Button { Name = "CreateLabelToggle", VerticalAlignment = VerticalAlignment.Center };
        scope.Register("CreateLabelToggle", createLabelToggle);
        createLabelToggle.Classes.Add("plusIcon");
        createLabelToggle.Bind(ToolTip.TipProperty, new Binding("CreateLabelHelp"));
        createLabelToggle.Click += OnCreateLabelClick;

        var header = new Panel();
        header.Children.Add(BuildSectionHeader(createLabelToggle, "LabelsHeader"));
        header.Children.Add(BuildCreatePopup(
            scope,
            createLabelToggle,
            isOpenPath: "IsCreateLabelOpen",
            titlePath: "CreateLabelTitle",
            subtitlePath: "CreateParentPathText",
            hasSubtitlePath: "HasCreateParentPath",
            inputName: "NewLabelInput",
            textPath: "NewLabelName",
            placeholderPath: "NewLabelHint",
            commandPath: "CreateLabelCommand",
            errorPath: "LabelNameConflict",
            hasErrorPath: "HasLabelNameConflict",
            cancelCommandPath: "CancelCreateLabelCommand",
            createTextPath: "CreateLabel"));
        labelsSection.Children.Add(header);

        labelsSection.Children.Add(BuildTagList("GmailLabelNodeTemplate", BuildLabelItemsPanel));
        labelsSection.Children.Add(BuildEmptyHint("NoLabelsLabel"));
        return labelsSection;
    }

    private StackPanel BuildCategoriesSection(INameScope scope)
    {
        var categoriesSection = new StackPanel { Spacing = 1 };
        categoriesSection.Bind(IsVisibleProperty, new Binding("!IsGoogleAccount"));

        var createCategoryToggle = new ToggleButton { Name = "CreateCategoryToggle", VerticalAlignment = VerticalAlignment.Center };
        scope.Register("CreateCategoryToggle", createCategoryToggle);
        createCategoryToggle.Classes.Add("plusIcon");
        createCategoryToggle.Bind(ToolTip.TipProperty, new Binding("CreateCategoryHelp"));
        // The toggle and the categories popup both bind two-way to IsCreateCategoryOpen. They stay
        // in step through that one property: checking the toggle opens the popup, and dismissing
        // the popup unchecks the toggle.
        createCategoryToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCreateCategoryOpen") { Mode = BindingMode.TwoWay });

        var header = new Panel();
        header.Children.Add(BuildSectionHeader(createCategoryToggle, "CategoriesHeader"));
        header.Children.Add(BuildCreatePopup(
            scope,
            createCategoryToggle,
            isOpenPath: "IsCreateCategoryOpen",
            titlePath: "CreateCategoryHelp",
            subtitlePath: null,
            hasSubtitlePath: null,
            inputName: "NewCategoryInput",
            textPath: "NewCategoryName",
            placeholderPath: "NewCategoryHint",
            commandPath: "CreateCategoryCommand",
            errorPath: "CategoryNameConflict",
            hasErrorPath: "HasCategoryNameConflict",
            cancelCommandPath: "CancelCreateCategoryCommand",
            createTextPath: "CreateCategory"));
        categoriesSection.Children.Add(header);

        categoriesSection.Children.Add(BuildTagList("CategoryNodeTemplate", BuildCategoryItemsPanel));
        categoriesSection.Children.Add(BuildEmptyHint("NoCategoriesLabel"));
        return categoriesSection;
    }

    /// <summary>
    /// This method changes the button it is given. It sets the button's dock to Right, replaces its
    /// Content with a plus icon, and adds it as a child of the returned dock. Because it gets a
    /// parent here, the same button cannot be passed in a second time.
    /// </summary>
    private static DockPanel BuildSectionHeader(ContentControl addButton, string titlePath)
    {
        DockPanel.SetDock(addButton, Dock.Right);
        var plus = new LanreraIcon { Size = 14.9, StrokeThickness = 1.77 };
        BindResource(plus, LanreraIcon.DataProperty, "LanreraIcon.Plus");
        BindResource(plus, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        addButton.Content = plus;

        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding(titlePath));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavSecondaryTextBrush");

        var headerDock = new DockPanel { Margin = new Thickness(9, 8, 9, 2) };
        headerDock.Children.Add(addButton);
        headerDock.Children.Add(title);
        return headerDock;
    }

    private static Popup BuildCreatePopup(
        INameScope scope,
        Control placementTarget,
        string isOpenPath,
        string titlePath,
        string? subtitlePath,
        string? hasSubtitlePath,
        string inputName,
        string textPath,
        string placeholderPath,
        string commandPath,
        string errorPath,
        string hasErrorPath,
        string cancelCommandPath,
        string createTextPath)
    {
        var form = new StackPanel { Width = 220, Spacing = 10 };

        var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, LineHeight = 16 };
        title.Bind(TextBlock.TextProperty, new Binding(titlePath));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");
        form.Children.Add(title);

        // The subtitle is built only when both paths are supplied. Passing just one of them gives
        // no subtitle at all.
        if (subtitlePath != null && hasSubtitlePath != null)
        {
            var subtitle = new TextBlock
            {
                FontSize = 11,
                LineHeight = 14,
                TextTrimming = MiddleEllipsisTrimming.Instance
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding(subtitlePath));
            subtitle.Bind(IsVisibleProperty, new Binding(hasSubtitlePath));
            BindResource(subtitle, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            form.Children.Add(subtitle);
        }

        var input = new TextBox { Name = inputName };
        // The input is registered by inputName in the section's scope, so each section's label and
        // category inputs can be found by name.
        scope.Register(inputName, input);
        input.Classes.Add("plainFill");
        input.Classes.Add("macPlaceholder");
        input.Classes.Add("sbFieldInput");
        input.Bind(TextBox.TextProperty, new Binding(textPath));
        input.Bind(TextBox.PlaceholderTextProperty, new Binding(placeholderPath));
        var submitOnEnter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding is not a visual and does not inherit the DataContext, so its binding uses
        // the input as Source and walks "DataContext." plus the command path. For example,
        // "CreateLabelCommand" becomes "DataContext.CreateLabelCommand". The buttons below are in
        // the tree, so they bind the command path directly.
        submitOnEnter.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = input });
        input.KeyBindings.Add(submitOnEnter);
        var field = new Border { Child = input };
        field.Classes.Add("sbField");
        form.Children.Add(field);

        // The text wraps so a long conflict message stays within the fixed 220-wide form. It is
        // shown only while the matching has-error flag is true.
        var error = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding(errorPath));
        error.Bind(IsVisibleProperty, new Binding(hasErrorPath));
        BindResource(error, TextBlock.ForegroundProperty, "LanreraSystemRedBrush");
        form.Children.Add(error);

        var cancelButton = new Button();
        cancelButton.Bind(ContentControl.ContentProperty, new Binding("CancelLabel"));
        cancelButton.Classes.Add("macBordered");
        cancelButton.Bind(Button.CommandProperty, new Binding(cancelCommandPath));

        var createButton = new Button();
        createButton.Bind(ContentControl.ContentProperty, new Binding(createTextPath));
        createButton.Classes.Add("macBordered");
        createButton.SetValue(ImeCommit.TargetTextBoxProperty, input);
        createButton.Bind(Button.CommandProperty, new Binding(commandPath));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        actions.Children.Add(cancelButton);
        actions.Children.Add(createButton);
        form.Children.Add(actions);

        // The popup opens to the left of its target, so the chrome's arrow sits on its right edge,
        // pointing back at the plus button. The color popup uses the mirror image of this: Right
        // placement with a Left arrow.
        var chrome = new MacPopoverChrome
        {
            ArrowEdge = MacPopoverEdge.Right,
            Child = new Border { Padding = new Thickness(14), Child = form }
        };
        chrome.Classes.Add("macPopover");

        var popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.Left,
            IsLightDismissEnabled = true,
            Child = chrome
        };
        // The two-way IsOpen binding means a light-dismiss close writes false back to the bound
        // property. Anything else bound to that path, such as the category toggle, then updates as
        // well.
        popup.Bind(Popup.IsOpenProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });
        return popup;
    }

    private static ItemsControl BuildTagList(string templateKey, Func<Panel> itemsPanel)
    {
        // The items panel comes from a caller-supplied factory that FuncTemplate invokes. This
        // lets labels and categories lay out their items differently while sharing the rest of
        // this setup.
        var list = new ItemsControl { ItemsPanel = new FuncTemplate<Panel>(itemsPanel) };
        // Both the labels and categories lists read the same "LabelTree" and "HasLabelTree" paths; only
        // the item template and items panel differ.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("LabelTree"));
        BindResource(list, ItemsControl.ItemTemplateProperty, templateKey);
        // The list shows only while HasLabelTree is true. BuildEmptyHint binds "!HasLabelTree", so
        // in each section either the list or the hint is visible, never both.
        list.Bind(IsVisibleProperty, new Binding("HasLabelTree"));
        return list;
    }

    private static TextBlock BuildEmptyHint(string textPath)
    {
        var hint = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(9, 3, 9, 3),
            MinHeight = 14
        };
        hint.Bind(TextBlock.TextProperty, new Binding(textPath));
        BindResource(hint, TextBlock.ForegroundProperty, "LanreraNavTertiaryTextBrush");
        hint.Bind(IsVisibleProperty, new Binding("!HasLabelTree"));
        return hint;
    }

    /// <summary>
    /// GetResourceObservable yields the resource's current value and pushes a new one when the
    /// resource changes, for example on a theme switch. The one-time FindResource lookups for the
    /// converter and the logos do not update this way.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
