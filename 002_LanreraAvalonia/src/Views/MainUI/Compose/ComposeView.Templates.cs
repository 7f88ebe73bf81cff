using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Compose;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

/// <summary>
/// Hands the code-built item templates and panels to the lists that ComposeView.axaml declares.
/// </summary>
public partial class ComposeView
{
    private void ApplyItemTemplates()
    {
        IServiceProvider provider = new ViewRootProvider(this);

        ToChips.ItemsPanel = ToWrapItemsPanel;
        CcChips.ItemsPanel = CcWrapItemsPanel;
        BccChips.ItemsPanel = BccWrapItemsPanel;
        var chipTemplate = new FuncDataTemplate<RecipientChipItem>((_, _) => (Control)RecipientTemplates.BuildRecipientChip(provider));
        ToChips.ItemTemplate = chipTemplate;
        CcChips.ItemTemplate = chipTemplate;
        BccChips.ItemTemplate = chipTemplate;

        var suggestionTemplate = (IDataTemplate)RecipientTemplates.CreateSuggestionTemplate(provider);
        ToSuggestionsList.ItemTemplate = suggestionTemplate;
        CcSuggestionsList.ItemTemplate = suggestionTemplate;
        BccSuggestionsList.ItemTemplate = suggestionTemplate;

        AccountList.ItemTemplate = AccountRowTemplate;
        AttachmentList.ItemsPanel = AttachmentWrapItemsPanel;
        AttachmentList.ItemTemplate = AttachmentChipTemplate;

        QuickReplyList.ItemsPanel = CreateQuickReplyPanelTemplate();
        QuickReplyList.ItemTemplate = CreateQuickReplyChipTemplate();
        QuickFillList.ItemsPanel = CreateQuickFillPanelTemplate();
        QuickFillList.ItemTemplate = CreateQuickFillChipTemplate();

        CardList.ItemTemplate = new FuncDataTemplate<CardRowItem>((_, _) => CreateConvertedCardItem());
    }

    /// <summary>Gives the item builders the view they wire their click handlers to.</summary>
    private sealed class ViewRootProvider(ComposeView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private partial class RecipientTemplates
    {
        /// <summary>
        /// Builds one row of the address suggestions: name and address, the address in Tag for
        /// OnSuggestionClick.
        /// </summary>
        public static object BuildSuggestionRow(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (ComposeView)rootProvider.RootObject;

            var nameText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(Visual.IsVisibleProperty, new Binding("HasDisplayName"));
            var addressText = new TextBlock { FontSize = 11 };
            addressText.Bind(TextBlock.TextProperty, new Binding("Email"));

            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel { Children = { nameText, addressText } },
            };
            row.Bind(Control.TagProperty, new Binding("Email"));
            row.Click += view.OnSuggestionClick;
            return row;
        }
    }
}
