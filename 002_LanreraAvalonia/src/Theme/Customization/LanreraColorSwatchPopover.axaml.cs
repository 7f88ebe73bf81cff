/*
 * A picker of preset colours that builds one round button per entry in LanreraColorStore.Palette
 * and reports clicks through the Picked and PickedHex events. Callers set the title, the current
 * colour and the hexes already in use through Configure. The swatches are rebuilt from scratch on
 * every Configure call and each time the control is attached to the visual tree. A null current
 * hex means the default colour is selected. Choosing "default" raises both events with null.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Theme.Customization
{
    /// <summary>主色挑选面板:仅预设色板(含「默认」)。</summary>
    public partial class LanreraColorSwatchPopover : UserControl
    {
        public string? CurrentHex { get; set; }
        /// <summary>
        /// Keys are looked up with the upper-cased palette hex, so they only match if stored
        /// upper-case or if the dictionary's comparer ignores case; values are the labels shown in
        /// the "in use" tooltip.
        /// </summary>
        public IReadOnlyDictionary<string, string> UsedHexes { get; set; } = new Dictionary<string, string>();
        public event Action<global::Avalonia.Media.Color?>? Picked;
        /// <summary>
        /// Raised right after Picked with the palette string exactly as stored, not normalised.
        /// </summary>
        public event Action<string?>? PickedHex;   // 直接回报选中的 hex

        private static string L(string key) => AppCopy.L(key);
        private static string L(string key, params object[] args) => AppCopy.L(key, args);

        public LanreraColorSwatchPopover()
        {
            InitializeComponent();
            DefaultLabel.Text = L("app.colorSwatch.default");
        }

        /// <summary>
        /// Rebuilding here also fills the swatches when Configure was never called, using the
        /// property values as they stand.
        /// </summary>
        protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Build();
        }

        /// <summary>配置标题/当前色/各色占用(hex->标签),并重建。</summary>
        public void Configure(string title, string? currentHex, IReadOnlyDictionary<string, string>? usedHexes)
        {
            TitleText.Text = title;
            CurrentHex = currentHex;
            // Null is replaced by an empty map so the TryGetValue in BuildSwatch never runs on
            // null.
            UsedHexes = usedHexes ?? new Dictionary<string, string>();
            Build();
        }

        /// <summary>
        /// Upper-cases the hex so comparisons ignore case, and maps null to an empty string so it
        /// is never dereferenced.
        /// </summary>
        private static string Norm(string? h) => (h ?? "").ToUpperInvariant();

        private void Build()
        {
            // The default entry's check mark is shown only while no colour is selected.
            DefaultCheck.IsVisible = CurrentHex == null;
            var items = new List<Control>();
            foreach (var hex in LanreraColorStore.Palette) items.Add(BuildSwatch(hex));
            // A fresh list is assigned each time, so stale rings and markers from an earlier state
            // are dropped.
            SwatchHost.ItemsSource = items;
        }

        private Control BuildSwatch(string hex)
        {
            // A palette entry that does not parse still gets a swatch, drawn in a fixed fallback
            // colour.
            var uint32 = LanreraColorStore.ColorFromHex(hex) ?? ArgbColor.FromRgb(0x0A, 0x84, 0xFF);
            var color = AvaloniaColorBridge.ToColor(uint32);
            var isCurrent = Norm(hex) == Norm(CurrentHex);
            string? inUse = UsedHexes.TryGetValue(Norm(hex), out var label) ? label : null;

            var inner = new Panel { Width = 30, Height = 30 };
            inner.Children.Add(new global::Avalonia.Controls.Shapes.Ellipse
            {
                Width = 24, Height = 24,
                Fill = new global::Avalonia.Media.SolidColorBrush(color),
                Stroke = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(31, 128, 128, 128)),
                StrokeThickness = 0.5,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            });
            // The current-colour ring takes precedence, so the selected swatch never shows the
            // in-use dot or its tooltip.
            if (isCurrent)
            {
                var ring = new global::Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 30, Height = 30, StrokeThickness = 2,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                // Bound as a dynamic resource so the ring follows theme changes without a rebuild.
                ring[!global::Avalonia.Controls.Shapes.Shape.StrokeProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraTextBrush");
                inner.Children.Add(ring);
            }
            else if (inUse != null)
            {
                inner.Children.Add(new global::Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 7, Height = 7,
                    Fill = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(140, 128, 128, 128)),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                    Margin = new global::Avalonia.Thickness(0, 0, 1, 0)
                });
                ToolTip.SetTip(inner, L("app.colorSwatch.inUse", inUse));
            }

            var btn = new Button { Classes = { "swatchPlain" }, Content = inner,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
            // The handler captures both the parsed colour and the raw hex, so each event gets the
            // form it expects.
            btn.Click += (_, _) =>
            {
                Picked?.Invoke(color);
                PickedHex?.Invoke(hex);
            };
            return btn;
        }

        private void OnPickDefault(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Null in both events signals "use the default" rather than a palette colour.
            Picked?.Invoke(null);
            PickedHex?.Invoke(null);
        }
    }
}
