/*
 * Builds the Avalonia visuals for the organization sheets view in code: a set of translucent brush
 * factories, a control template that draws a rounded, resource-themed background behind a field's
 * content, and a data template that renders each OrganizationSheetListItem as one row with an
 * initials badge, a trimmed text line and a type pill. Each factory builds new objects per call,
 * and the visual colors come from resources looked up on the element, so they follow resource
 * changes after creation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationSheets : UserControl
{
    private static class SheetLayout
    {
        /// <summary>
        /// Each factory returns a new SolidColorBrush per call. The method name repeats its ARGB
        /// literal for Color.FromUInt32, whose top byte is the alpha.
        /// </summary>
        public static IBrush CreateBrush668E8E93() => new SolidColorBrush { Color = Color.FromUInt32(0x668E8E93u) };

        public static IBrush CreateBrush808E8E93() => new SolidColorBrush { Color = Color.FromUInt32(0x808E8E93u) };

        public static IBrush CreateBrush09000000() => new SolidColorBrush { Color = Color.FromUInt32(0x09000000u) };

        public static IBrush CreateBrush0A000000() => new SolidColorBrush { Color = Color.FromUInt32(0x0A000000u) };

        public static IBrush CreateBrush11000000() => new SolidColorBrush { Color = Color.FromUInt32(0x11000000u) };

        public static IBrush CreateBrush6698989D() => new SolidColorBrush { Color = Color.FromUInt32(0x6698989Du) };

        public static IBrush CreateBrush8098989D() => new SolidColorBrush { Color = Color.FromUInt32(0x8098989Du) };

        public static IBrush CreateBrush0AFFFFFF() => new SolidColorBrush { Color = Color.FromUInt32(0x0AFFFFFFu) };

        public static IBrush CreateBrush0BFFFFFF() => new SolidColorBrush { Color = Color.FromUInt32(0x0BFFFFFFu) };

        public static IBrush CreateBrush11FFFFFF() => new SolidColorBrush { Color = Color.FromUInt32(0x11FFFFFFu) };

        public static IControlTemplate CreateOrgFieldTemplate() =>
            new FuncControlTemplate<ContentControl>((owner, scope) =>
            {
                // Children of a Panel overlap in insertion order, so adding the border first
                // places it under the presenter.
                var panel = new Panel();

                var background = new Border { Name = "orgFieldBg" };
                panel.Children.Add(background);
                // Registering the border in the template's name scope lets it be found by the name
                // orgFieldBg inside the template.
                scope.Register("orgFieldBg", background);
                // Set at template priority rather than as a local value, so it ranks as part of
                // the template's defaults.
                background.SetValue(Border.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6), BindingPriority.Template);
                // GetResourceObservable keeps the brush and the shadow tied to the resource key,
                // so they update when the resource behind the key changes.
                background.Bind(Border.BackgroundProperty, background.GetResourceObservable("LanreraControlBackgroundBrush"));
                background.Bind(Border.BoxShadowProperty, background.GetResourceObservable("LanreraMacFieldRingShadow"));

                var presenter = new ContentPresenter();
                panel.Children.Add(presenter);
                // Forwards the owning ContentControl's Content into the presenter, so whatever the
                // control holds is drawn over the background.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

                return panel;
            });

        public static IDataTemplate CreateSheetItemTemplate() =>
            new FuncDataTemplate<OrganizationSheetListItem>((item, scope) =>
            {
                // The add order matters: badge docks left, the pill docks right, and the text is
                // added last so LastChildFill gives it the leftover width.
                var row = new DockPanel
                {
                    LastChildFill = true,
                    Margin = new Thickness(0, 8, 0, 8)
                };

                var badge = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14, 14, 14, 14)
                };
                row.Children.Add(badge);
                DockPanel.SetDock(badge, Dock.Left);
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("OrgSheetPrimary08Brush"));

                var initials = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = initials;
                initials.Bind(TextBlock.TextProperty, new Binding(nameof(OrganizationSheetListItem.Initials)));
                initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("LanreraSystemLabelBrush"));

                var typePill = new Border
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(999, 999, 999, 999),
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(typePill);
                DockPanel.SetDock(typePill, Dock.Right);
                typePill.Bind(Border.BackgroundProperty, typePill.GetResourceObservable("LanreraSecondaryTint14Brush"));

                var typeLabel = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                };
                typePill.Child = typeLabel;
                typeLabel.Bind(TextBlock.TextProperty, new Binding(nameof(OrganizationSheetListItem.TypeLabel)));
                typeLabel.Bind(TextBlock.ForegroundProperty, typeLabel.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

                // For example, in a 300 wide row with a 60 wide pill, the text gets 300 - 28 - 10
                // - 8 - 60 = 194, and longer text is cut with an ellipsis on one line.
                var text = new TextBlock
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxLines = 1,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                row.Children.Add(text);
                text.Bind(TextBlock.TextProperty, new Binding(nameof(OrganizationSheetListItem.Text)));
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("LanreraSystemLabelBrush"));

                return row;
            });
    }
}
