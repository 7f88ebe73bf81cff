/*
 * Builds the crew settings sheet's account and automation sections in code, regenerating them from
 * a CrewViewModel whenever the relevant properties change. Hook unsubscribes from the previous
 * view model, subscribes OnVmChanged to the current one and rebuilds; it runs on construction, on
 * data-context changes and on attachment. OnVmChanged sends each property name to RebuildAccounts
 * or RebuildAll, and each rebuild clears its host panel and creates fresh controls. Click handlers
 * pass "accountId|key" or "accountId|preset" strings, or an automation level, to view-model
 * commands. Brushes come from theme resources, and path geometries are parsed once and cached in
 * static state shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>
/// Settings sheet for the selected crew. Rebuilds the account cards when
/// ExpandedAccountId changes, and every section when SelectedCrew or
/// SettingsTab changes.
/// </summary>
public partial class CrewSettingsSheet : UserControl
{
    /// <summary>
    /// The view model currently subscribed to. It is null when DataContext is not a CrewViewModel,
    /// and then both rebuilds clear their hosts and stop.
    /// </summary>
    private CrewViewModel? _vm;
    /// <summary>
    /// Length of the height transition; the cleanup timer in AnimateExpandIn waits this plus 20 ms,
    /// so 220 ms in all.
    /// </summary>
    private const int ExpandAnimMs = 200;

    public CrewSettingsSheet()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += (_, _) => Hook();
        DetachedFromVisualTree += (_, _) => Unhook();
        // Hooks once right away so the hosts begin in a consistent state. Because Hook always
        // unhooks first, the later attach and data-context calls never stack a second handler on
        // the same model.
        Hook();
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => Hook();

    private void Hook()
    {
        // The old model's handler must be removed before _vm is replaced; otherwise a swapped
        // DataContext would leave the previous model still triggering rebuilds.
        Unhook();
        _vm = DataContext as CrewViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmChanged;
        }
        RebuildAll();
    }

    /// <summary>
    /// _vm is left set, so a later Hook removes the handler again; removing a handler that is not
    /// attached is a no-op for C# events.
    /// </summary>
    private void Unhook()
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
        }
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // An expansion change rebuilds only the account cards; a crew or tab change, or the
            // sheet being opened for the selected crew, rebuilds both sections.
            case nameof(CrewViewModel.ExpandedAccountId):
                RebuildAccounts();
                break;
            case nameof(CrewViewModel.SelectedCrew):
            case nameof(CrewViewModel.SettingsTab):
            case nameof(CrewViewModel.ShowSettings):
                RebuildAll();
                break;
        }
    }

    private void RebuildAll()
    {
        RebuildAccounts();
        RebuildAutomation();
    }

    private static readonly Color CrewOrange = Color.FromRgb(0xFF, 0xA6, 0x40);
    private static readonly IconKeyConverter IconGeometry = new();
    /// <summary>
    /// Keyed by the exact path-data string, so each distinct string is parsed at most once and the
    /// Geometry is reused by every sheet.
    /// </summary>
    private static readonly Dictionary<string, Geometry> GeoCache = new();

    /// <summary>
    /// The expanded account id seen by the previous RebuildAccounts, used to find which card's
    /// expansion state flipped.
    /// </summary>
    private string? _prevExpandedAccountId;

    private void RebuildAccounts()
    {
        if (AccountsHost is null) return;
        AccountsHost.Children.Clear();
        // The host is cleared before this check, so with no selected crew the section shows
        // nothing rather than stale cards.
        if (_vm?.SelectedCrew is null) return;

        string? prev = _prevExpandedAccountId;
        string? curr = _vm.ExpandedAccountId;
        // The current id is stored before the cards are built, so the next rebuild compares
        // against this one.
        _prevExpandedAccountId = curr;

        foreach (var acc in _vm.SelectedCrew.MonitoredAccounts)
        {
            // True only for a card whose expanded state flipped. With prev "a" and curr "b", cards
            // a and b get true and card c gets false. A rebuild caused by a tab change, where prev
            // equals curr, gives false for every card.
            bool expansionChanged = (prev == acc.Id) != (curr == acc.Id);
            AccountsHost.Children.Add(BuildAccountCard(acc, expansionChanged));
        }
    }

    /// <summary>
    /// The invariant culture keeps a '.' decimal separator that the parser accepts; 90 becomes
    /// "rotate(90deg)" and 22.5 becomes "rotate(22.5deg)".
    /// </summary>
    private static ITransform Rotate(double degrees) =>
        TransformOperations.Parse("rotate(" +
            degrees.ToString(System.Globalization.CultureInfo.InvariantCulture) + "deg)");

    /// <summary>Grows a freshly expanded panel from 0 height: pin an explicit
    /// Height at 0, wait for the panel's natural height to be measurable,
    /// start the transition to it, then restore Height=NaN once the
    /// transition window elapses so a later content change sizes naturally
    /// again.</summary>
    private static void AnimateExpandIn(Control panel)
    {
        panel.AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Measuring at the current width, or unbounded before any arrange, with unbounded
                // height gives the content's natural height.
                panel.Measure(new Size(
                    panel.Bounds.Width > 0 ? panel.Bounds.Width : double.PositiveInfinity,
                    double.PositiveInfinity));
                double target = panel.Bounds.Height > 0
                    ? panel.Bounds.Height
                    : panel.DesiredSize.Height;
                // With no measurable height there is nothing to grow to, so the panel is left at
                // its natural size.
                if (target <= 0) return;

                panel.Height = 0;
                panel.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Layoutable.HeightProperty,
                        Duration = TimeSpan.FromMilliseconds(ExpandAnimMs),
                        Easing = new CubicEaseInOut(),
                    },
                };
                // Posted at Render priority so the 0 height takes effect first and gives the
                // transition a starting value.
                Dispatcher.UIThread.Post(() => panel.Height = target,
                    DispatcherPriority.Render);
                DispatcherTimer.RunOnce(() =>
                {
                    // The transitions are cleared before Height is reset, so that the reset is not
                    // picked up by the height transition.
                    panel.Transitions = null;
                    panel.Height = double.NaN;
                }, TimeSpan.FromMilliseconds(ExpandAnimMs + 20));
            }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Lays out a separator, a row of three preset buttons, then one row per descriptor in
    /// WorkflowAccountPermissions.AllPermissions. The granted flag is read once per row, so the
    /// icon and label colours stay as built until the next rebuild.
    /// </summary>
    private Control BuildPermissionsEditor(WorkflowMonitoredAccount account)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(10, 0, 10, 8),
        };
        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 8),
            Background = ThemeBrush("LanreraBorderBrush"),
        });

        var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        presetRow.Children.Add(new TextBlock
        {
            Text = AppCopy.L("agent.permPreset"),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("LanreraTextSecondaryBrush"),
        });
        presetRow.Children.Add(PresetButton(account, AppCopy.L("agent.presetDefault"), "default"));
        presetRow.Children.Add(PresetButton(account, AppCopy.L("agent.presetReadOnly"), "readOnly"));
        presetRow.Children.Add(PresetButton(account, AppCopy.L("agent.presetFull"), "full"));
        panel.Children.Add(presetRow);

        foreach (var descriptor in WorkflowAccountPermissions.AllPermissions)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            bool isGranted = account.Permissions.Get(descriptor.Key);

            var check = new CheckBox
            {
                IsChecked = isGranted,
                VerticalAlignment = VerticalAlignment.Top,
                MinWidth = 0,
                Padding = new Thickness(0),
            };
            string key = descriptor.Key;
            // The argument is "accountId|key", for example "acc1|someKey". The null-forgiving _vm
            // relies on cards being built only while a view model with a selected crew is present.
            check.Click += (_, _) => _vm!.TogglePermissionCommand.Execute($"{account.Id}|{key}");
            DockPanel.SetDock(check, Dock.Left);
            row.Children.Add(check);

            var icon = new LanreraIcon
            {
                Data = PermissionIcon(descriptor.IconKey),
                Size = 10,
                Width = 16,
                Brush = isGranted ? new SolidColorBrush(CrewOrange) : ThemeBrush("LanreraTextTertiaryBrush"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 1, 0, 0),
            };
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);

            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(new TextBlock
            {
                Text = descriptor.Label,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Foreground = isGranted ? ThemeBrush("LanreraTextBrush") : ThemeBrush("LanreraTextSecondaryBrush"),
            });
            text.Children.Add(new TextBlock
            {
                Text = descriptor.Description,
                FontSize = 9,
                Foreground = ThemeBrush("LanreraTextTertiaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            row.Children.Add(text);

            panel.Children.Add(row);
        }
        return panel;
    }

    private Button PresetButton(WorkflowMonitoredAccount account, string label, string preset)
    {
        // The switch expression binds tighter than ==, so PresetName is compared with the
        // localized display name for the preset key. Any key other than "readOnly" or "full" maps
        // to the default name. For example, "full" is active only when PresetName equals the
        // "wf.account.preset.full" text.
        bool active = account.Permissions.PresetName == preset switch
        {
            "readOnly" => AppCopy.L("wf.account.preset.readOnly"),
            "full" => AppCopy.L("wf.account.preset.full"),
            _ => AppCopy.L("wf.account.preset.default"),
        };
        var button = new Button
        {
            Content = label,
            FontSize = 9,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Foreground = active ? Brushes.White : ThemeBrush("LanreraTextSecondaryBrush"),
            Background = active ? new SolidColorBrush(CrewOrange) : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Passes the internal preset key, not the visible label, for example "acc1|readOnly".
        button.Click += (_, _) => _vm!.ApplyPermissionPresetCommand.Execute($"{account.Id}|{preset}");
        return button;
    }

    private void RebuildAutomation()
    {
        if (AutomationList is null) return;
        AutomationList.Children.Clear();
        if (_vm?.SelectedCrew is null) return;

        // One row per entry in CrewSettingsOptions.AutomationLevels; each row is a whole-width
        // button.
        foreach (var level in CrewSettingsOptions.AutomationLevels)
        {
            AutomationList.Children.Add(BuildAutomationRow(level));
        }
    }

    private Control BuildAutomationRow(CrewAutomationLevel level)
    {
        // The null-forgiving operators depend on RebuildAutomation's guard, which is the only
        // caller shown here.
        bool isActive = _vm!.SelectedCrew!.AutomationLevel == level;
        var tint = ParseColor(CrewMeta.AutomationLevelColor(level));

        var row = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };

        var radio = new LanreraIcon
        {
            Data = Geo(isActive
                ? "M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 8,12 L 11,15 L 16,9"
                : "M 12,3 A 9,9 0 1,1 12,21 A 9,9 0 1,1 12,3 Z"),
            Size = 14,
            Brush = isActive ? new SolidColorBrush(tint) : ThemeBrush("LanreraTextTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(radio, Dock.Left);
        row.Children.Add(radio);

        var levelIcon = new LanreraIcon
        {
            Data = IconGeometry.Convert(level, typeof(Geometry), "automation",
                System.Globalization.CultureInfo.CurrentCulture) as Geometry,
            Size = 12,
            Brush = new SolidColorBrush(tint),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(levelIcon, Dock.Left);
        row.Children.Add(levelIcon);

        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        text.Children.Add(new TextBlock
        {
            Text = CrewMeta.AutomationLevelDisplayName(level),
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = ThemeBrush("LanreraTextBrush"),
        });
        text.Children.Add(new TextBlock
        {
            Text = CrewMeta.AutomationLevelDescription(level),
            FontSize = 10,
            Foreground = ThemeBrush("LanreraTextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(text);

        var button = new Button
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            Background = isActive
                ? new SolidColorBrush(Color.FromArgb(20, tint.R, tint.G, tint.B))
                : Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = row,
        };
        // The lambda captures this row's level. The row's own visuals are not changed here, only
        // on a later rebuild.
        button.Click += (_, _) => _vm.SetAutomationLevelCommand.Execute(level);
        return button;
    }

    private Button GhostIconButton(Geometry data, double size, IBrush brush)
    {
        var button = new Button
        {
            Padding = new Thickness(4),
            Content = new LanreraIcon { Data = data, Size = size, Brush = brush },
        };
        // "sheetBare" is a style class, so the button's look comes from styles defined elsewhere
        // for that class.
        button.Classes.Add("sheetBare");
        return button;
    }

    private IBrush ThemeBrush(string key)
    {
        // Looks the key up for the current theme variant; a missing key or a resource that is not
        // a brush falls back to gray instead of throwing.
        if (this.TryFindResource(key, ActualThemeVariant, out var brush) && brush is IBrush themed)
        {
            return themed;
        }
        return Brushes.Gray;
    }

    private static Color ParseColor(string hex)
    {
        // An unparsable or empty hex string gives a neutral gray, so a level with a bad colour
        // still renders.
        return Color.TryParse(hex, out var color) ? color : Color.FromRgb(0x8E, 0x8E, 0x93);
    }

    private static Geometry Geo(string data)
    {
        // A cache hit returns the same Geometry instance, so it is shared across every control
        // that uses this path.
        if (GeoCache.TryGetValue(data, out var g))
        {
            return g;
        }
        g = Geometry.Parse(data);
        GeoCache[data] = g;
        return g;
    }

    /// <summary>
    /// Maps permission icon keys to path data drawn in a 24-by-24 coordinate space.
    /// </summary>
    private static readonly Dictionary<string, string> PermIconPaths = new()
    {
        ["CrewIcon.Tray"] = "M 3,13 L 9,13 L 9,15 L 15,15 L 15,13 L 21,13 L 21,20 L 3,20 Z M 3,13 L 6,4 L 18,4 L 21,13",
        ["CrewIcon.PaperPlane"] = "M 2,12 L 22,2 L 15,22 L 11,13 Z",
        ["CrewIcon.Archive"] = "M 3,4 L 21,4 L 21,8 L 3,8 Z M 4,8 L 20,8 L 20,20 L 4,20 Z M 9,12 L 15,12",
        ["CrewIcon.Pencil"] = "M 4,20 L 4,16 L 16,4 L 20,8 L 8,20 Z M 14,6 L 18,10",
        ["CrewIcon.ArrowUpCircle"] = "M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 12,16 L 12,8 M 8,11 L 12,7 L 16,11",
        ["CrewIcon.Tag"] = "M 3,3 L 11,3 L 21,13 L 13,21 L 3,11 Z M 7,7 A 1,1 0 1,1 7,7.01 Z",
        ["CrewIcon.Trash"] = "M 5,6 L 19,6 L 18,21 L 6,21 Z M 9,3 L 15,3 L 15,6 L 9,6 Z M 9,10 L 9,18 M 12,10 L 12,18 M 15,10 L 15,18",
    };

    private static Geometry? PermissionIcon(string iconKey)
    {
        // An unknown key gives null, leaving the permission row's icon empty rather than failing.
        return PermIconPaths.TryGetValue(iconKey, out var data) ? Geo(data) : null;
    }
}
