/*
 * Builds one clickable row for an items list in the insight drilldown view. The row's command
 * comes from the data context of the nearest ItemsControl ancestor, and its parameter is the row's
 * own item. A DockPanel places a fixed-width rank on the left and two right-aligned value lines on
 * the right, and lets a title and subtitle stack fill the space between. Text is bound to
 * properties of the item, and colours come from named resources, so both follow later changes.
 */
#pragma warning disable CA2007
namespace Lanrera.Avalonia.Views.Insights
{
    using System;
    using CompiledAvaloniaXaml;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using global::Avalonia.Media;
    using Lanrera.Windows.Views.Insights;

    public partial class InsightDrilldownView : UserControl
    {
        private partial class XamlClosure_30
        {
            /// <summary>
            /// Returns the finished Button as the row root; both local helpers capture
            /// serviceProvider, so every binding is resolved in the same context.
            /// </summary>
            public static object Build_45(IServiceProvider serviceProvider)
            {
                BindingBase CreateBinding(CompiledBindingPath path) =>
                    new CompiledBindingExtension(path).ProvideValue(serviceProvider);

                // Binds a property of the row's item through an INotifyPropertyChanged accessor,
                // so the text refreshes when the item raises a change for that property.
                BindingBase CreateItemBinding(global::Avalonia.Data.Core.IPropertyInfo property) =>
                    CreateBinding(new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());

                var rowButton = new Button();
                rowButton.Classes.Add("plainRow");
                // Index 0 selects the nearest ItemsControl ancestor; its DataContext is cast to
                // RelationshipDrilldownViewModel, so every row shares one command on that view
                // model rather than on its item.
                rowButton.Bind(Button.CommandProperty, CreateBinding(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<RelationshipDrilldownViewModel>()
                    .Property(XamlIlHelpers.lpl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                // The parameter comes from the item, which lets the shared command tell which row
                // was clicked.
                rowButton.Bind(Button.CommandParameterProperty, CreateItemBinding(XamlIlHelpers.mbk()));

                var rowPanel = new DockPanel();
                rowButton.Content = rowPanel;
                rowPanel.Margin = new Thickness(0D, 3D, 0D, 3D);

                var rankText = new TextBlock();
                rowPanel.Children.Add(rankText);
                // Children docked Left and Right must be added before labelPanel, because a
                // DockPanel gives the remaining space to its last child by default.
                DockPanel.SetDock(rankText, Dock.Left);
                rankText.Bind(TextBlock.TextProperty, CreateItemBinding(XamlIlHelpers.mbm()));
                // A resource observable rather than a fixed brush lets the colour update when the
                // resource changes.
                rankText.Bind(TextBlock.ForegroundProperty, rankText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                rankText.FontSize = 11D;
                rankText.FontWeight = FontWeight.Bold;
                rankText.TextAlignment = TextAlignment.Right;
                // The fixed width with right alignment lines ranks up on their last digit, so "9"
                // and "10" share a right edge across rows.
                rankText.Width = 22D;
                rankText.Margin = new Thickness(0D, 0D, 6D, 0D);

                var valuePanel = new StackPanel();
                rowPanel.Children.Add(valuePanel);
                DockPanel.SetDock(valuePanel, Dock.Right);
                valuePanel.HorizontalAlignment = HorizontalAlignment.Right;

                var primaryValueText = new TextBlock();
                valuePanel.Children.Add(primaryValueText);
                primaryValueText.Bind(TextBlock.TextProperty, CreateItemBinding(XamlIlHelpers.mbo()));
                primaryValueText.Bind(TextBlock.ForegroundProperty, primaryValueText.GetResourceObservable("LanreraSystemLabelBrush"));
                primaryValueText.FontSize = 11D;
                primaryValueText.FontWeight = FontWeight.SemiBold;
                primaryValueText.TextAlignment = TextAlignment.Right;

                var secondaryValueText = new TextBlock();
                valuePanel.Children.Add(secondaryValueText);
                secondaryValueText.Bind(TextBlock.TextProperty, CreateItemBinding(XamlIlHelpers.mbq()));
                secondaryValueText.Bind(TextBlock.ForegroundProperty, secondaryValueText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                secondaryValueText.FontSize = 11D;
                secondaryValueText.TextAlignment = TextAlignment.Right;

                // labelPanel is added last and has no dock set, so it takes the width left between
                // the rank and the values.
                var labelPanel = new StackPanel();
                rowPanel.Children.Add(labelPanel);

                var titleText = new TextBlock();
                labelPanel.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, CreateItemBinding(XamlIlHelpers.mbs()));
                titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("LanreraSystemLabelBrush"));
                titleText.FontSize = 12D;
                titleText.FontWeight = FontWeight.Medium;
                // The title only gets the leftover width, so long text is cut with an ellipsis
                // instead of pushing the values aside.
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;

                var subtitleText = new TextBlock();
                labelPanel.Children.Add(subtitleText);
                subtitleText.Bind(TextBlock.TextProperty, CreateItemBinding(XamlIlHelpers.mbu()));
                subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
                subtitleText.FontSize = 11D;
                subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;

                return rowButton;
            }
        }
    }
}
