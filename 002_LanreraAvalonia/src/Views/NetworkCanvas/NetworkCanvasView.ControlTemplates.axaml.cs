namespace Lanrera.Avalonia.Views.NetworkCanvas {
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Presenters;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using Lanrera.Avalonia.Controls;
    
    
    public partial class NetworkCanvasView : UserControl {
        private static Control BuildPressableHostTemplate(TemplatedControl templatedParent, INameScope scope) {
            Border rootBorder = new Border();
            rootBorder[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            rootBorder[!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            rootBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
            
            Panel root = new Panel();
            rootBorder.Child = root;
            
            ContentPresenter hostPresenter = new ContentPresenter();
            root.Children.Add(hostPresenter);
            hostPresenter[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
            hostPresenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            hostPresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            hostPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            
            Border pressLayer = new Border();
            root.Children.Add(pressLayer);
            pressLayer.Name = "PressLayer";
            scope.Register("PressLayer", pressLayer);
            pressLayer.Bind(Border.BackgroundProperty, pressLayer.GetResourceObservable("LanreraProminentPressedOverlayBrush"), BindingPriority.Template);
            pressLayer.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            
            return rootBorder;
        }
        
        private static Control BuildFillTemplate(TemplatedControl templatedParent, INameScope scope) {
            Border fill = new Border();
            fill.Name = "Fill";
            scope.Register("Fill", fill);
            fill[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            fill[!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            
            ContentPresenter root = new ContentPresenter();
            fill.Child = root;
            root[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
            root[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            root.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            root.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            
            return fill;
        }
        
        private static Control BuildAlternatePressableHostTemplate(TemplatedControl templatedParent, INameScope scope) {
            Border rootBorder = new Border();
            rootBorder[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            rootBorder[!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            rootBorder.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
            
            Panel root = new Panel();
            rootBorder.Child = root;
            
            ContentPresenter hostPresenter = new ContentPresenter();
            root.Children.Add(hostPresenter);
            hostPresenter[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
            hostPresenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            hostPresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            hostPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            
            Border pressLayer = new Border();
            root.Children.Add(pressLayer);
            pressLayer.Name = "PressLayer";
            scope.Register("PressLayer", pressLayer);
            pressLayer.Bind(Border.BackgroundProperty, pressLayer.GetResourceObservable("LanreraProminentPressedOverlayBrush"), BindingPriority.Template);
            pressLayer.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            
            return rootBorder;
        }
        
        private static Control BuildSelectableCardTemplate(TemplatedControl templatedParent, INameScope scope) {
            Border chrome = new Border();
            chrome.Name = "Card";
            scope.Register("Card", chrome);
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(11d, 11d, 11d, 11d), BindingPriority.Template);
            chrome.SetValue(Decorator.PaddingProperty, new Thickness(13d, 13d, 13d, 13d), BindingPriority.Template);
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);
            chrome.Bind(Border.BackgroundProperty, chrome.GetResourceObservable("LanreraFillTertiaryBrush"), BindingPriority.Template);
            chrome.Bind(Border.BorderBrushProperty, chrome.GetResourceObservable("LanreraBorderBrush"), BindingPriority.Template);
            
            Grid root = new Grid();
            chrome.Child = root;
            
            ContentPresenter hostPresenter = new ContentPresenter();
            root.Children.Add(hostPresenter);
            hostPresenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            
            LanreraIcon offIcon = new LanreraIcon();
            root.Children.Add(offIcon);
            offIcon.Name = "SelOff";
            scope.Register("SelOff", offIcon);
            offIcon.SetValue(LanreraIcon.SizeProperty, 14d, BindingPriority.Template);
            offIcon.Bind(LanreraIcon.DataProperty, offIcon.GetResourceObservable("LanreraIcon.Circle"), BindingPriority.Template);
            offIcon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            offIcon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            offIcon.Bind(LanreraIcon.BrushProperty, offIcon.GetResourceObservable("NetSecondaryTextBrush"), BindingPriority.Template);
            offIcon.SetValue(Visual.OpacityProperty, 0.35, BindingPriority.Template);
            
            LanreraIcon onIcon = new LanreraIcon();
            root.Children.Add(onIcon);
            onIcon.Name = "SelOn";
            scope.Register("SelOn", onIcon);
            onIcon.SetValue(LanreraIcon.SizeProperty, 14d, BindingPriority.Template);
            onIcon.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            onIcon.Bind(LanreraIcon.DataProperty, onIcon.GetResourceObservable("LanreraIcon.CheckCircleFill"), BindingPriority.Template);
            onIcon.SetValue(LanreraIcon.FilledProperty, true, BindingPriority.Template);
            onIcon.SetValue(LanreraIcon.StrokeThicknessProperty, 0d, BindingPriority.Template);
            onIcon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            onIcon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            onIcon.Bind(LanreraIcon.BrushProperty, onIcon.GetResourceObservable("LanreraSemanticAccentBrush"), BindingPriority.Template);
            
            return chrome;
        }
    }
}
