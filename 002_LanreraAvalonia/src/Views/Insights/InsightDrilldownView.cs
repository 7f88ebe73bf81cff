/*
 * Builds the visual pieces for rows of the drilldown's item lists. Build_24 constructs one
 * four-column row grid: a title/subtitle stack, a second title/subtitle stack, a wrapping
 * description and a detail text. Each text is bound through PropertyBinding to a property taken
 * from XamlIlHelpers, and each colour comes from a named resource brush. Build_25 creates a
 * DataTemplate for UnansweredRowVm whose content is produced later by Build_26.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Insights;
using System;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
	private partial class XamlClosure_30
	{
		/// <summary>
		/// Returns a new, unshared Grid on each call; the bound values come from the data context
		/// of whatever hosts it.
		/// </summary>
		public static object Build_24(IServiceProvider serviceProvider)
		{
			Grid grid = new Grid
			{
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
			};
			// Three fixed columns use 140 + 140 + 120 = 400 pixels. In a 600-pixel row the star
			// column gets the remaining 200, so the description has 184 pixels after its 8-pixel
			// side margins.
			grid.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(140.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(140.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
				new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel))
			};

			StackPanel firstPanel = new StackPanel();
			Grid.SetColumn(firstPanel, 0);
			grid.Children.Add(firstPanel);

			TextBlock firstTitle = new TextBlock
			{
				FontSize = 11.0,
				FontWeight = FontWeight.Medium,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			firstPanel.Children.Add(firstTitle);
			firstTitle.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lrc()));
			// GetResourceObservable keeps the foreground tied to the resource key, so the brush is
			// picked up again if the resource changes.
			firstTitle.Bind(TextBlock.ForegroundProperty, firstTitle.GetResourceObservable("LanreraSystemLabelBrush"));

			TextBlock firstSubtitle = new TextBlock
			{
				FontSize = 11.0,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			firstPanel.Children.Add(firstSubtitle);
			firstSubtitle.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lre()));
			firstSubtitle.Bind(TextBlock.ForegroundProperty, firstSubtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
			// The subtitle's text and its visibility both come from lre(). A null or empty value
			// hides the subtitle, leaving only the title in the stack.
			firstSubtitle.Bind(Visual.IsVisibleProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lre(), StringConverters.IsNotNullOrEmpty));

			StackPanel secondPanel = new StackPanel();
			Grid.SetColumn(secondPanel, 1);
			grid.Children.Add(secondPanel);

			TextBlock secondTitle = new TextBlock
			{
				FontSize = 11.0,
				FontWeight = FontWeight.Medium,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			secondPanel.Children.Add(secondTitle);
			secondTitle.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lrg()));
			secondTitle.Bind(TextBlock.ForegroundProperty, secondTitle.GetResourceObservable("LanreraLinkBlueBrush"));

			TextBlock secondSubtitle = new TextBlock
			{
				FontSize = 11.0,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			secondPanel.Children.Add(secondSubtitle);
			secondSubtitle.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lri()));
			secondSubtitle.Bind(TextBlock.ForegroundProperty, secondSubtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
			secondSubtitle.Bind(Visual.IsVisibleProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lri(), StringConverters.IsNotNullOrEmpty));

			// Text wraps within the star column, but MaxHeight limits the block to 32 pixels
			// however long the text is.
			KoreanTextBlock description = new KoreanTextBlock
			{
				FontSize = 11.0,
				Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
				TextWrapping = TextWrapping.Wrap,
				MaxHeight = 32.0
			};
			Grid.SetColumn(description, 2);
			grid.Children.Add(description);
			description.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lrk()));
			description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("LanreraSystemLabelBrush"));

			TextBlock detail = new TextBlock
			{
				FontSize = 11.0,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			Grid.SetColumn(detail, 3);
			grid.Children.Add(detail);
			detail.Bind(TextBlock.TextProperty, PropertyBinding(serviceProvider, XamlIlHelpers.lrm()));
			detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

			return grid;
		}

		/// <summary>
		/// Marked unsafe because Build_26 is passed as a raw function pointer.
		/// </summary>
		public static unsafe object Build_25(IServiceProvider serviceProvider)
		{
			XamlIlContext.Context<InsightDrilldownView> context = CreateContext(serviceProvider);
			DataTemplate template = new DataTemplate();
			// PushParent and PopParent must stay paired so the template is the current parent only
			// while it is configured.
			context.PushParent(template);
			template.DataType = typeof(UnansweredRowVm);
			// Rows are not built here. The factory calls Build_26 with the captured context each
			// time the template is applied.
			template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_26), context);
			context.PopParent();
			return template;
		}

		private static BindingBase PropertyBinding(IServiceProvider serviceProvider, IPropertyInfo property, IValueConverter converter = null)
		{
			// Builds a one-property path whose accessor listens for INotifyPropertyChanged, so the
			// row updates when the bound object raises a change.
			CompiledBindingExtension binding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
			// With no converter, the binding keeps its default converter.
			if (converter != null)
			{
				binding.Converter = converter;
			}
			return binding.ProvideValue(serviceProvider);
		}
	}
}
