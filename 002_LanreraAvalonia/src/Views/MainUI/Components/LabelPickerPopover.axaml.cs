using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.Components
{
    /// <summary>Shared check-list card for changing mail labels.</summary>
    public partial class LabelPickerPopover : UserControl
    {
        private readonly TextBlock _titleText;
        private readonly TextBlock _emptyText;
        private readonly ScrollViewer _listScroll;

        // UI events: a toggle row fires LabelToggled(name, newChecked); the close
        // button fires Dismissed.
        public event Action<string, bool>? LabelToggled;
        public event Action? Dismissed;

        private readonly ObservableCollection<LabelRow> _rows = new();

        // The toggle handler added by the panel overload, kept so a later call can remove it.
        private Action<string, bool>? _panelToggle;

        public LabelPickerPopover()
        {
            InitializeComponent();
            // These names must match the XAML. A renamed control makes FindControl return null,
            // and the constructor's later use of it then throws.
            _titleText = this.FindControl<TextBlock>("TitleText")!;
            _emptyText = this.FindControl<TextBlock>("EmptyText")!;
            _listScroll = this.FindControl<ScrollViewer>("ListScroll")!;
            // The rows collection is bound once here. Configure only refills it, so the list
            // binding is never replaced.
            this.FindControl<ItemsControl>("LabelItems")!.ItemsSource = _rows;
            ToolTip.SetTip(this.FindControl<Button>("CloseButton")!,
                InsightLocalizer.L("common.close"));
        }

        public void Configure(
            IReadOnlyList<string> availableLabels,
            IReadOnlySet<string> selected,
            string titleKey = "sync.label",
            string emptyKey = "label.empty",
            Func<string, Color?>? colorFor = null)
        {
            _titleText.Text = InsightLocalizer.L(titleKey);
            _emptyText.Text = InsightLocalizer.L(emptyKey);

            // Rows are rebuilt from scratch on each call. A selected label missing from
            // availableLabels gets no row.
            _rows.Clear();
            foreach (var label in availableLabels)
            {
                // The swatch stays null when no colorFor is given. HasSwatch is then false and the
                // swatch border is hidden, so the null brush never shows.
                IBrush? swatch = null;
                if (colorFor is not null)
                {
                    Color? argb = colorFor(label);
                    swatch = argb is { } c
                        ? new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(c)
                        : SecondaryFallbackSwatch();
                }
                _rows.Add(new LabelRow
                {
                    Name = label,
                    IsSelected = selected.Contains(label),
                    HasSwatch = colorFor is not null,
                    SwatchBrush = swatch,
                });
            }

            // No labels → the empty hint stands in for the row scroller.
            bool empty = _rows.Count == 0;
            _emptyText.IsVisible = empty;
            _listScroll.IsVisible = !empty;
        }

        /// <summary>Binds the card to a host's mail-label panel: renders the panel's labels plus,
        /// when the panel has swatches, their colors, and forwards toggles into the panel's
        /// label mutation.</summary>
        public void Configure(MailLabelPanel panel)
        {
            // Labels without a color fall back to the secondary-label swatch.
            Func<string, Color?>? swatchColor = panel.HasSwatches
                ? name => panel.SwatchArgb(name) is { } argb ? Color.FromUInt32(argb) : (Color?)null
                : null;
            // Each call replaces the LabelToggled handler added by an earlier call, so a toggle
            // reaches only the latest panel, once.
            Configure(panel.Labels, panel.CheckedLabels,
                titleKey: panel.TitleKey, emptyKey: panel.EmptyKey, colorFor: swatchColor);
            // Fire-and-forget: the panel owns error handling.
            if (_panelToggle is not null) LabelToggled -= _panelToggle;
            _panelToggle = (name, add) => _ = panel.ToggleAsync(name, add);
            LabelToggled += _panelToggle;
        }

        /// <summary>
        /// Grey fallback for labels with no color of their own. A Color resource wins over the
        /// brush resource. Every path keeps only the RGB and forces alpha to 0x66 (102 of 255,
        /// about 40%), so a mid-grey fallback comes out as #66808080.
        /// </summary>
        private IBrush SecondaryFallbackSwatch()
        {
            if (this.TryFindResource("LanreraTextSecondary", ActualThemeVariant, out var colour) && colour is Color c)
            {
                return new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                    Color.FromArgb(0x66, c.R, c.G, c.B));
            }
            if (this.TryFindResource("LanreraTextSecondaryBrush", ActualThemeVariant, out var brush)
                && brush is ISolidColorBrush scb)
            {
                var color = scb.Color;
                return new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                    Color.FromArgb(0x66, color.R, color.G, color.B));
            }
            return new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Color.FromArgb(0x66, 0x80, 0x80, 0x80));
        }

        private void OnRowClick(object? sender, RoutedEventArgs e)
        {
            // The row template binds Tag to its LabelRow. A click from any other sender is
            // ignored.
            if (sender is Button { Tag: LabelRow row })
            {
                // The row is flipped locally before the event fires, so the check mark updates
                // without waiting for any listener.
                bool add = !row.IsSelected;
                row.IsSelected = add;
                LabelToggled?.Invoke(row.Name, add);
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Dismissed?.Invoke();
    }
}
