/*
 * Shared static resources and small click-handler classes for the crew settings sheet. The icon
 * geometries, converters and switch template are built once in static fields, so all instances of
 * the sheet use the same objects. Each handler class keeps the sheet plus the values for one row
 * or button. Its click methods pass those values to commands on the sheet's _vm.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewSettingsSheet : UserControl
{
    /// <summary>
    /// Each path string is parsed once at type initialisation into a StreamGeometry that every
    /// sheet instance reuses.
    /// </summary>
    public static readonly StreamGeometry InfoIcon = StreamGeometry.Parse("M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 12,7 L 12,7.01 M 12,11 L 12,17");
    public static readonly StreamGeometry FreqIcon = StreamGeometry.Parse("M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 12,7 L 12,12 L 16,14");
    public static readonly StreamGeometry ShieldIcon = StreamGeometry.Parse("M 6,7 L 10,7 L 10,12 C 10,15 8,16 6,16 L 6,14 C 7,14 8,13.5 8,12 L 6,12 Z M 14,7 L 18,7 L 18,12 C 18,15 16,16 14,16 L 14,14 C 15,14 16,13.5 16,12 L 14,12 Z");
    public static readonly StreamGeometry EmailIcon = StreamGeometry.Parse("M 2,5 L 22,5 L 22,19 L 2,19 Z M 2,5 L 12,13 L 22,5");
    public static readonly StreamGeometry AlertIcon = StreamGeometry.Parse("M 12,3 L 22,20 L 2,20 Z M 12,9 L 12,14 M 12,17 L 12,17.01");
    public static readonly StreamGeometry ListIcon = StreamGeometry.Parse("M 3,4 L 21,4 L 21,20 L 3,20 Z M 7,9 L 17,9 M 7,13 L 17,13 M 7,17 L 13,17");
    public static readonly StreamGeometry BoltIcon = StreamGeometry.Parse("M 13,2 L 4,14 L 11,14 L 10,22 L 19,10 L 12,10 Z");
    public static readonly StreamGeometry DeleteIcon = StreamGeometry.Parse("M 5,6 L 19,6 L 18,21 L 6,21 Z M 9,3 L 15,3 L 15,6 L 9,6 Z M 9,10 L 9,18 M 12,10 L 12,18 M 15,10 L 15,18");
    public static readonly StreamGeometry CloseIcon = StreamGeometry.Parse("M 5,5 L 19,19 M 19,5 L 5,19");
    /// <summary>
    /// One instance of each converter, exposed as a static field so markup can refer to it instead
    /// of constructing its own.
    /// </summary>
    public static readonly CrewSettingsTabActiveConverter TabActiveConverter = new CrewSettingsTabActiveConverter();
    public static readonly CrewSettingsTabForegroundConverter TabForegroundConverter = new CrewSettingsTabForegroundConverter();
    public static readonly CrewSettingsTabFontWeightConverter TabFontWeightConverter = new CrewSettingsTabFontWeightConverter();
    public static readonly CrewSettingsTabContentConverter TabContentConverter = new CrewSettingsTabContentConverter();
    public static readonly CrewSettingsTitleConverter TitleConverter = new CrewSettingsTitleConverter();
    public static readonly CrewFreqNotRealtimeConverter FreqNotRealtimeConverter = new CrewFreqNotRealtimeConverter();
    public static readonly CrewCountIsZeroConverter CountIsZeroConverter = new CrewCountIsZeroConverter();
    public static readonly CrewEnumLabelConverter EnumLabelConverter = new CrewEnumLabelConverter();
    public static readonly CrewTwoDigitConverter TwoDigitConverter = new CrewTwoDigitConverter();
    public static readonly CrewLanguageLabelConverter LanguageLabelConverter = new CrewLanguageLabelConverter();

    /// <summary>
    /// The switch template is a rounded Border track holding an ellipse knob, returned as the
    /// template's root.
    /// </summary>
    public static readonly FuncControlTemplate SwitchTemplate = new FuncControlTemplate((parent, scope) =>
    {
        var track = new Border { Name = "Track", CornerRadius = new CornerRadius(10, 10, 10, 10) };
        // Registering the part in the template's name scope makes it findable by the name "Track".
        scope.Register("Track", track);
        // The track's colour follows the templated control's Background, so changing Background on
        // the control recolours the track.
        track.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        var knob = new Ellipse
        {
            Name = "Knob",
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 0, 0, 0),
            Fill = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        scope.Register("Knob", knob);
        track.Child = knob;
        return track;
    });

    /// <summary>
    /// Holds the state for one account row: the owning sheet, the row's account, its expand button
    /// and a target angle. Methods with routed-event handler signatures run the view-model command
    /// for that captured account.
    /// </summary>
    private sealed class AccountRowHandlers
    {
        public CrewSettingsSheet sheet;
        public WorkflowMonitoredAccount account;
        public Button expandBtn;
        /// <summary>
        /// Angle that ApplyExpandRotation hands to Rotate for the expand button.
        /// </summary>
        public double targetAngle;

        internal void OnToggleEnabledClick(object? sender, RoutedEventArgs e)
        {
            sheet._vm.ToggleAccountEnabledCommand.Execute(account);
        }

        internal void OnRemoveClick(object? sender, RoutedEventArgs e)
        {
            sheet._vm.RemoveAccountCommand.Execute(account);
        }

        internal void ApplyExpandRotation()
        {
            // Replaces any existing RenderTransform on the button rather than combining with it.
            expandBtn.RenderTransform = CrewSettingsSheet.Rotate(targetAngle);
        }

        internal void OnToggleExpandedClick(object? sender, RoutedEventArgs e)
        {
            sheet._vm.ToggleAccountExpandedCommand.Execute(account);
        }
    }

    /// <summary>
    /// Pairs one account with one preset name, so that preset's button applies it to that account
    /// only.
    /// </summary>
    private sealed class PermissionPresetHandler
    {
        public CrewSettingsSheet sheet;
        public WorkflowMonitoredAccount account;
        public string preset;

        internal void OnPresetClick(object? sender, RoutedEventArgs e)
        {
            // The command takes a single string, so the account id and preset are joined with a
            // bar: an id "a1" with preset "full" sends "a1|full".
            sheet._vm.ApplyPermissionPresetCommand.Execute(account.Id + "|" + preset);
        }
    }

    /// <summary>
    /// Captures one automation level so the button for that level sets exactly that value.
    /// </summary>
    private sealed class AutomationLevelHandler
    {
        public CrewSettingsSheet sheet;
        public CrewAutomationLevel level;

        internal void OnLevelClick(object? sender, RoutedEventArgs e)
        {
            sheet._vm.SetAutomationLevelCommand.Execute(level);
        }
    }
}
