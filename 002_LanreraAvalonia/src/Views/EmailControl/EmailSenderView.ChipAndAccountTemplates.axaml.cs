/*
 * Builds in code the visual templates this view uses. Two control templates each stack a rounded
 * border under a content presenter, one for quick chips and one for the generate button. A data
 * template turns each account item into a clickable row, and a panel template lays items out
 * horizontally. Each template is a factory, so every control or item that uses it gets its own new
 * visual tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Views.EmailControl
{
    public partial class EmailSenderView : UserControl
    {
        #region [=== QuickChip sistema ===]

        private static IControlTemplate CreateQuickChipTemplate()
        {
            return new FuncControlTemplate((owner, scope) =>
            {
                var root = new Panel();

                var box = new Border { Name = "QuickChipBox" }.RegisterInNameScope(scope);
                // The negative margin makes the border reach a quarter unit past the control's
                // bounds on each side. These values are set at Template priority, so local values
                // and animations still override them.
                box.SetValue(Layoutable.MarginProperty, new Thickness(-0.25), BindingPriority.Template);
                box.SetValue(Border.CornerRadiusProperty, new CornerRadius(6.25), BindingPriority.Template);
                // CenterBorder makes the background fill up to the middle of the 0.5 border stroke
                // rather than its outer edge.
                box.SetValue(Border.BackgroundSizingProperty, BackgroundSizing.CenterBorder, BindingPriority.Template);
                // Template bindings make the fill and border brush follow the owning control's
                // Background and BorderBrush, so setting those on the chip recolours it.
                box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                box.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                box.SetValue(Border.BorderThicknessProperty, new Thickness(0.5), BindingPriority.Template);
                root.Children.Add(box);

                // Panel draws its children in the order they were added, so the presenter is added
                // after the border to sit on top of it.
                var presenter = new ContentPresenter { Name = "QuickChipPresenter" }.RegisterInNameScope(scope);
                presenter.SetValue(ContentPresenter.PaddingProperty, new Thickness(10, 5, 10, 5), BindingPriority.Template);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                root.Children.Add(presenter);

                return root;
            });
        }

        #endregion

        private static IControlTemplate CreateGenerateButtonTemplate()
        {
            return new FuncControlTemplate((owner, scope) =>
            {
                var root = new Panel();

                var background = new Border { Name = "GenerateBg" }.RegisterInNameScope(scope);
                background.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
                // The brush comes from a resource observable, so a later change to the
                // LanreraCtaBgBrush resource updates the background.
                background.Bind(Border.BackgroundProperty, background.GetResourceObservable("LanreraCtaBgBrush"));
                root.Children.Add(background);

                var presenter = new ContentPresenter { Name = "GeneratePresenter" }.RegisterInNameScope(scope);
                presenter.SetValue(ContentPresenter.PaddingProperty, new Thickness(14, 6, 14, 6), BindingPriority.Template);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                root.Children.Add(presenter);

                return root;
            });
        }

        private IDataTemplate CreateAccountItemTemplate()
        {
            // Both the item and the name scope are ignored. The row's bindings resolve against its
            // DataContext, which the items control sets to the item.
            return new FuncDataTemplate<object>((_, _) => CreateAccountRow());
        }

        private Control CreateAccountRow()
        {
            var row = new Button();
            row.Classes.Add("modeMenuRow");
            // Each row gets its own handler subscription. Tag is bound to Email, so the handler
            // can tell from the sender which account was clicked.
            row.Click += OnAccountSelected;
            row.Bind(Control.TagProperty, new Binding("Email"));

            // The DockPanel's last child, the text stack, fills whatever space is left after the
            // dot docked on the left.
            var layout = new DockPanel();
            row.Content = layout;

            var colorDot = new Ellipse();
            DockPanel.SetDock(colorDot, Dock.Left);
            colorDot.Width = 8;
            colorDot.Height = 8;
            colorDot.VerticalAlignment = VerticalAlignment.Center;
            colorDot.Margin = new Thickness(0, 0, 8, 0);
            // The converter is looked up when the row is created. If the key isn't found, `as`
            // yields null and the binding runs without a converter.
            colorDot.Bind(Shape.FillProperty, new Binding("Email")
            {
                Converter = this.FindResource("AccountColorConv") as IValueConverter
            });
            layout.Children.Add(colorDot);

            var texts = new StackPanel { Spacing = 1 };
            layout.Children.Add(texts);

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.FontWeight = FontWeight.Medium;
            nameText.FontSize = 12;
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("LanreraNavTextBrush"));
            // The name line's visibility comes from DisplayName through NotEmptyConv, while the
            // address line below is always added.
            nameText.Bind(Visual.IsVisibleProperty, new Binding("DisplayName")
            {
                Converter = this.FindResource("NotEmptyConv") as IValueConverter
            });
            texts.Children.Add(nameText);

            var addressText = new TextBlock();
            addressText.Bind(TextBlock.TextProperty, new Binding("Email"));
            addressText.FontSize = 11;
            addressText.Bind(TextBlock.ForegroundProperty, addressText.GetResourceObservable("LanreraNavSecondaryTextBrush"));
            texts.Children.Add(addressText);

            return row;
        }

        private static ITemplate<Panel?> CreateHorizontalItemsPanel()
        {
            // Each call of the template yields a new horizontal StackPanel with 8 units between
            // items.
            return new FuncTemplate<Panel?>(() =>
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
                return panel;
            });
        }
    }
}
