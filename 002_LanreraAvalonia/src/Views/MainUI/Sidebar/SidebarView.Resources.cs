using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lanrera.Avalonia.Converters;
using FolderNode = Lanrera.Windows.Views.MainUI.Sidebar.FolderNode;
using AccountSectionVM = Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel.AccountSectionVM;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// The resources, item panels and item builders that InitializeComponent and the section builders
/// name: the same converters AddConverterResources creates, under the keys the builders look up.
/// </summary>
public partial class SidebarView
{
    private static object CreateArgbBrushConverter(IServiceProvider? _) => new ArgbBrushConverter();
    private static object CreateInboxIconConverter(IServiceProvider? _) => new InboxTypeIconConverter();
    private static object CreateIndentConverter(IServiceProvider? _) => new IndentMarginConverter();

    private static object CreateImapLabelColorBrush(IServiceProvider? _) =>
        new LabelColorBrushConverter { Kind = "imap", FallbackKey = "LanreraNavSecondaryTextBrush" };
    private static object CreateGmailLabelColorBrush(IServiceProvider? _) =>
        new LabelColorBrushConverter { Kind = "gmaillabel", FallbackKey = "LanreraNavSecondaryTextBrush" };
    private static object CreateMsCategoryColorBrush(IServiceProvider? _) =>
        new LabelColorBrushConverter { Kind = "mscategory", FallbackKey = "LanreraNavSecondaryTextBrush" };

    private static object CreateImapColorMenu(IServiceProvider? _) => new ColorMenuEntriesConverter { Kind = "imap" };
    private static object CreateGmailColorMenu(IServiceProvider? _) => new ColorMenuEntriesConverter { Kind = "gmaillabel" };
    private static object CreateMsCategoryColorMenu(IServiceProvider? _) => new ColorMenuEntriesConverter { Kind = "mscategory" };

    private static object CreateImapNoColorParam(IServiceProvider? _) => new NoColorParamConverter { Kind = "imap" };
    private static object CreateGmailNoColorParam(IServiceProvider? _) => new NoColorParamConverter { Kind = "gmaillabel" };
    private static object CreateMsCategoryNoColorParam(IServiceProvider? _) => new NoColorParamConverter { Kind = "mscategory" };

    /// <summary>IMAP folder tree nodes (the account's ImapFolders), built by the inbox-folder template.</summary>
    private static object CreateImapFolderNodeTemplate(IServiceProvider? _) => CreateInboxFolderTemplate();

    /// <summary>Label tree nodes; each node renders its children through this same key.</summary>
    private object CreateGmailLabelNodeTemplate(IServiceProvider? _) =>
        new FuncDataTemplate<object>((_, _) => BuildGmailLabelNode());

    /// <summary>Category tree nodes; each node renders its children through this same key.</summary>
    private static object CreateCategoryNodeTemplate(IServiceProvider? provider) =>
        new FuncDataTemplate<object>((_, _) => (Control)CategoryTemplates.BuildCategoryNode(provider!));

    // ── item panels: vertical stacks, one pixel between rows (as CreateFolderItemsPanel) ──

    private static Panel CreateFavoritesItemsPanel() => new StackPanel { Spacing = 1 };
    private static Panel CreateAccountSectionsItemsPanel() => new StackPanel { Spacing = 6 };
    private static Panel BuildFolderItemsPanel() => new StackPanel { Spacing = 1 };
    private static Panel BuildImapFolderItemsPanel() => new StackPanel { Spacing = 1 };
    private static Panel BuildLabelItemsPanel() => new StackPanel { Spacing = 1 };
    private static Panel BuildCategoryItemsPanel() => new StackPanel { Spacing = 1 };
    private static Panel? BuildChildrenPanel() => new StackPanel { Spacing = 1 };

    private partial class CategoryTemplates
    {
        public static object BuildCategoryChildrenPanel(IServiceProvider _) => new StackPanel { Spacing = 1d };
    }

    // ── items ──

    private Control CreateAccountSectionItem(AccountSectionVM section, INameScope scope) => BuildAccountSection();

    private Control CreateFavoriteFolderItem(FolderNode node, INameScope scope) => BuildFolderNodeRow(aggregate: true);
}
