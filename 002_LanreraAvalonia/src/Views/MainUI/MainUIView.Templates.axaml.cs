/*
 * Builds control templates and accent brushes in code for the main view, so its ContentControls
 * can be restyled without XAML. Each template creates a small visual tree, forwards the templated
 * control's properties through TemplateBinding, and registers its root element by name in the
 * template's name scope so it can be found by that name. The fields are static, so all instances
 * of the view share them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.MainUI;

public partial class MainUIView : UserControl
{
    /// <summary>
    /// Rounded, shadowed card. The control's Background is painted by the Border, and the content
    /// is centred inside it.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> CardTemplate =
        new FuncControlTemplate<ContentControl>((_, scope) => new Border
        {
            Name = "Bd",
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            BoxShadow = BoxShadows.Parse("0 2 14 0 #1A595D78"),
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        }.RegisterInNameScope(scope));

    /// <summary>
    /// Binds only Content, so setting Background or Padding on the control has no visible effect
    /// with this template.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> ComposeTemplate =
        new FuncControlTemplate<ContentControl>((_, scope) => new ContentPresenter
        {
            Name = "ComposeScale",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty)
        }.RegisterInNameScope(scope));

    /// <summary>
    /// Background and Padding are bound on the presenter itself, so the whole padded area paints
    /// and can take pointer input.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> ActionTemplate =
        new FuncControlTemplate<ContentControl>((_, scope) => new ContentPresenter
        {
            Name = "ActionPresenter",
            [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        }.RegisterInNameScope(scope));

    /// <summary>
    /// FromUInt32 reads the value as ARGB, so the leading FF byte makes this brush fully opaque.
    /// </summary>
    private static readonly IBrush AccentBrush = new SolidColorBrush { Color = Color.FromUInt32(0xFF0088FF) };

    /// <summary>
    /// Also fully opaque. It is kept separate from AccentBrush so that a hover state can swap
    /// between the two.
    /// </summary>
    private static readonly IBrush AccentHoverBrush = new SolidColorBrush { Color = Color.FromUInt32(0xFF0091FF) };
}
