/*
 * Builds, in code, the item controls for the compose view's recipient list and its suggestion
 * list. Each recipient item binds to its data context (DisplayName, Email, HasDisplayName, IsMore,
 * MoreLabel). Button clicks go to handlers on the ComposeView taken from the root object provider.
 * Suggestion rows are built by BuildSuggestionRow.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

public partial class ComposeView : UserControl
{
    private partial class RecipientTemplates
    {
        /// <summary>
        /// Builds one recipient item: a panel holding both the chip and the "more" button, with
        /// IsMore choosing which one is visible, so exactly one shows per item.
        /// </summary>
        public static object BuildRecipientChip(IServiceProvider serviceProvider)
        {
            // The provider must yield an IRootObjectProvider whose root is a ComposeView; a
            // missing provider or a root of another type throws here or on the next line instead
            // of producing an item.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (ComposeView)rootProvider.RootObject;

            // A Panel stacks both children in the same space, so the bindings on IsVisible are all
            // that keep the chip and the more button from overlapping.
            var root = new Panel();

            // Recipient chip
            var chip = new Border
            {
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 2, 6, 2)
            };
            root.Children.Add(chip);
            // Binding through a resource observable follows resource changes, such as a theme
            // switch, instead of reading the brush once.
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("LanreraFillQuaternaryBrush"));
            // The "!" prefix negates IsMore, so this is the exact inverse of the more button's
            // binding below.
            chip.Bind(Visual.IsVisibleProperty, new Binding("!IsMore"));

            var chipRow = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            chip.Child = chipRow;

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            chipRow.Children.Add(textStack);

            var nameText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("LanreraTextBrush"));
            // With no display name the name line is hidden and the email line shows alone.
            nameText.Bind(Visual.IsVisibleProperty, new Binding("HasDisplayName"));

            var emailText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(emailText);
            emailText.Bind(TextBlock.TextProperty, new Binding("Email"));
            emailText.Classes.Add("chipEmail");
            // The withName class is on only while HasDisplayName is true, so chipEmail styles can
            // differ when a name sits above; null means no converter is used.
            emailText.BindClass("withName", new Binding("HasDisplayName"), null);

            var removeButton = new Button
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(6, 0, 0, 0),
                MinHeight = 14
            };
            chipRow.Children.Add(removeButton);
            removeButton.Classes.Add("macPlain");
            // The handler belongs to the view resolved above, so every chip built by this call
            // reports to that one view.
            removeButton.Click += view.OnRemoveRecipientClick;
            // Tag carries the Email so the shared click handler can tell which recipient to
            // remove; two entries with the same email give the same Tag.
            removeButton.Bind(Control.TagProperty, new Binding("Email"));

            var closeIcon = new LanreraIcon
            {
                Size = 9
            };
            removeButton.Content = closeIcon;
            closeIcon.Bind(LanreraIcon.DataProperty, closeIcon.GetResourceObservable("LanreraIcon.Close"));
            closeIcon.Bind(LanreraIcon.BrushProperty, closeIcon.GetResourceObservable("LanreraTextSecondaryBrush"));

            // Collapsed "more recipients" chip
            var moreButton = new Button
            {
                Margin = new Thickness(0, 2, 6, 2)
            };
            root.Children.Add(moreButton);
            moreButton.Classes.Add("chipMore");
            moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsMore"));
            moreButton.Click += view.OnExpandRecipients;

            var moreBorder = new Border
            {
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(8, 4, 8, 4)
            };
            moreButton.Content = moreBorder;
            moreBorder.Bind(Border.BackgroundProperty, moreBorder.GetResourceObservable("LanreraFillQuaternaryBrush"));

            var moreText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.Medium
            };
            moreBorder.Child = moreText;
            // MoreLabel supplies the collapsed chip's text, such as a count of hidden recipients,
            // taken from the item.
            moreText.Bind(TextBlock.TextProperty, new Binding("MoreLabel"));
            moreText.Bind(TextBlock.ForegroundProperty, moreText.GetResourceObservable("LanreraTextSecondaryBrush"));

            return root;
        }

        /// <summary>
        /// The template is typed to RecipientSuggestion, so it matches only items of that type.
        /// </summary>
        public static object CreateSuggestionTemplate(IServiceProvider serviceProvider)
        {
            // Each suggestion gets a new control from BuildSuggestionRow; the template does not reuse the
            // item's data context.
            return new FuncDataTemplate<RecipientSuggestion>((_, _) => (Control)BuildSuggestionRow(serviceProvider));
        }
    }
}
