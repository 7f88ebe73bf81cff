using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Proposal;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// The remind-me popover for one message or a set of messages. The rules
/// live in <see cref="RemindPopoverState"/> and the portable `RemindComposer`;
/// this is chrome + bindings + the wheels' visual centering. One instance
/// serves every message: `Configure` repoints it.
/// </summary>
public partial class RemindPopover : UserControl
{
    /// <summary>Height one wheel entry scrolls - the xaml's fixed item height.</summary>
    private const double WheelRowHeight = 38.0;

    private static readonly SwiftUISpring RevealSpring = new(0.3, 0.7);

    private readonly RemindPopoverState _state = new();
    private readonly List<ScrollViewer> _hookedWheels = new();
    private readonly HashSet<ScrollViewer> _rollingWheels = new();
    private readonly Dictionary<ScrollViewer, int> _rollGeneration = new();

    /// <summary>The wheel the current selection change came from a pointer
    /// on - its centering scroll glides instead of jumping. Null for
    /// keyboard-driven changes.</summary>
    private ListBox? _tapWheel;

    public RemindPopover()
    {
        InitializeComponent();
        // Bindings resolve against the state, and Configure only repoints the state, so the
        // bindings stay the same.
        DataContext = _state;

        // A pointer press arms the wheel's tap color and marks it as the
        // tapped wheel; the release clears the mark on the next turn.
        foreach (var w in Wheels())
        {
            var wheel = w;
            // Tunnel with handledEventsToo lets the press be seen before the list item handles it
            // and changes the selection, so _tapWheel is already set when OnWheelSelectionChanged
            // runs.
            wheel.AddHandler(InputElement.PointerPressedEvent,
                (_, _) => { _tapWheel = wheel; ArmWheelTapColor(wheel); },
                RoutingStrategies.Tunnel, handledEventsToo: true);
            // Posted so the mark is cleared only after any selection change raised by this release
            // has been handled.
            wheel.AddHandler(InputElement.PointerReleasedEvent,
                (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_tapWheel, wheel))
                        _tapWheel = null;
                }),
                RoutingStrategies.Bubble, handledEventsToo: true);
        }
    }

    /// <summary>Fires when the user cancels the popover.</summary>
    public event Action? Dismissed;

    /// <summary>Fires when the popover is done: after a set / tag that
    /// closes it, or after Next on the last mail of a set.</summary>
    public event Action? Completed;

    /// <summary>Open for one message.</summary>
    public void Configure(IMailRow email) => Configure(new[] { email });

    /// <summary>Open for a set of messages.</summary>
    public void Configure(IReadOnlyList<IMailRow> emails) => _state.Configure(emails);

    // ===== Handlers =====

    private void OnQuickToday(object? sender, RoutedEventArgs e) => _state.SetQuickDate(DateTime.Today);
    private void OnQuickTomorrow(object? sender, RoutedEventArgs e) => _state.SetQuickDate(DateTime.Today.AddDays(1));
    private void OnQuickNextWeek(object? sender, RoutedEventArgs e) => _state.SetQuickDate(DateTime.Today.AddDays(7));

    /// <summary>Date / Time / Calendar picker toggles: each change runs
    /// through <see cref="RunExpansion"/> so the reveal groups slide into
    /// place. Opening the time picker re-centers the wheels.</summary>
    private void OnToggleDatePicker(object? sender, RoutedEventArgs e) => RunExpansion(_state.ToggleDate);
    private void OnToggleTimePicker(object? sender, RoutedEventArgs e)
    {
        RunExpansion(_state.ToggleTime);
        // Checked after the toggle runs, so wheels are re-centered only when the section has just
        // opened.
        if (_state.IsTimeExpanded) CenterWheels();
    }
    private void OnToggleCalendarPicker(object? sender, RoutedEventArgs e) => RunExpansion(_state.ToggleCalendar);

    /// <summary>Per-day cell tap.</summary>
    private void OnDayClick(object? sender, RoutedEventArgs e)
    {
        // A tap whose data context is not a day cell is ignored.
        if ((sender as Control)?.DataContext is RemindDayCell cell) _state.SelectDay(cell.Day);
    }

    private void OnMonthPrev(object? sender, RoutedEventArgs e) => _state.ShiftMonth(-1);
    private void OnMonthNext(object? sender, RoutedEventArgs e) => _state.ShiftMonth(1);

    /// <summary>A calendar row's tap: the pick runs through the same
    /// expansion the header-row toggle uses.</summary>
    private void OnCalendarRowClick(object? sender, RoutedEventArgs e)
    {
        // Same guard for calendar rows; the pick itself runs through the same expansion as the
        // header toggle.
        if ((sender as Control)?.DataContext is not RemindCalendarRow row) return;
        RunExpansion(() => _state.SelectCalendar(row.Id));
    }

    /// <summary>The "Auto" row: selects no specific calendar.</summary>
    private void OnCalendarAutoClick(object? sender, RoutedEventArgs e)
        => RunExpansion(() => _state.SelectCalendar(null));

    /// <summary>A wheel's selection turn: pointer turns glide to the new
    /// value's offset; keyboard turns center instantly.</summary>
    private void OnWheelSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox wheel)
        {
            if (ReferenceEquals(_tapWheel, wheel))
            {
                _tapWheel = null;
                AnimateWheel(wheel);
            }
            else
            {
                CenterWheel(wheel);
            }
        }
    }

    /// <summary>Title select-all on focus.</summary>
    private void OnTitleGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is TextBox box) box.SelectAll();
    }

    /// <summary>Scroll each wheel so its selected row sits in the window.
    /// The Loaded-priority post lets the time section's visibility flip
    /// land before the offsets are applied.</summary>
    private void CenterWheels()
    {
        // Posting at Loaded priority means the wheels exist in the visual tree before the scroll
        // viewer is looked up.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var wheel in Wheels())
            {
                // The hook is attached only here, once per scroll viewer, so wheels get the snap
                // behaviour after the time section is first opened.
                HookWheelScroll(wheel);
                ApplyWheelOffset(wheel);
            }
        }, DispatcherPriority.Loaded);
    }

    private IEnumerable<ListBox> Wheels()
    {
        yield return HourWheel;
        yield return MinuteWheel;
        yield return PeriodWheel;
    }

    private void HookWheelScroll(ListBox wheel)
    {
        var sv = wheel.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (sv == null || _hookedWheels.Contains(sv)) return;
        _hookedWheels.Add(sv);
        sv.ScrollChanged += (_, e) =>
        {
            // Only the wheel's own turn - relayouts move the extent or the
            // viewport without a gesture.
            if (e.ExtentDelta != default || e.ViewportDelta != default) return;
            // A roll's glide is animated code, not a gesture - it must not
            // snap the selection to the nearest row mid-glide.
            if (_rollingWheels.Contains(sv)) return;
            var count = wheel.ItemCount;
            if (count == 0) return;
            // Nearest row to the offset. For example, an offset of 100 is 2.63 rows and selects
            // index 3. The result is clamped to the item range.
            var index = (int)Math.Round(sv.Offset.Y / WheelRowHeight);
            index = Math.Max(0, Math.Min(count - 1, index));
            // Assigning only on change avoids raising a selection change, and a new centering
            // scroll, for every scroll event.
            if (index != wheel.SelectedIndex) wheel.SelectedIndex = index;
        };
    }

    /// <summary>Scroll one wheel so its selected row sits in the window -
    /// instantly: a keyboard change is a discrete jump.</summary>
    private void CenterWheel(ListBox wheel)
    {
        Dispatcher.UIThread.Post(() => ApplyWheelOffset(wheel), DispatcherPriority.Loaded);
    }

    private void ApplyWheelOffset(ListBox wheel)
    {
        // A wheel with no selection keeps its scroll position.
        if (wheel.SelectedIndex < 0) return;
        var sv = wheel.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (sv == null) return;
        _rollGeneration.Remove(sv);   // a pending roll is stale
        _rollingWheels.Remove(sv);    // cancel the in-flight glide
        sv.Offset = new Vector(sv.Offset.X, wheel.SelectedIndex * WheelRowHeight);
    }

    /// <summary>Marks the wheel with the tap-only color class for 500ms.</summary>
    private static void ArmWheelTapColor(ListBox wheel)
    {
        // A class on the wheel lets the xaml style the tap color. The timer removes it again after
        // 500ms even if other taps happen in between.
        wheel.Classes.Add("tapColor");
        DispatcherTimer.RunOnce(() => wheel.Classes.Remove("tapColor"),
            TimeSpan.FromMilliseconds(500));
    }

    /// <summary>Glide the wheel to its selected row frame by frame. A newer
    /// turn bumps the generation and takes over; while a roll is in flight
    /// the scroll hook leaves the selection alone.</summary>
    private void AnimateWheel(ListBox wheel)
    {
        if (wheel.SelectedIndex < 0) return;
        var sv = wheel.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        var top = TopLevel.GetTopLevel(wheel);
        // Without a scroll viewer or a top level there is no frame clock, so the wheel falls back
        // to a posted instant jump.
        if (sv == null || top == null) { CenterWheel(wheel); return; }
        var from = sv.Offset.Y;
        var to = wheel.SelectedIndex * WheelRowHeight;
        var duration = RemindComposer.WheelRollSeconds(to - from);
        // A zero or negative duration means the move is too short to animate.
        if (duration <= 0) { ApplyWheelOffset(wheel); return; }  // sub-frame turn: instant
        // newest turn wins: a bumped generation kills the in-flight glide
        _rollGeneration.TryGetValue(sv, out var prevGen);
        var gen = prevGen + 1;
        _rollGeneration[sv] = gen;
        _rollingWheels.Add(sv);
        TimeSpan? start = null;
        top.RequestAnimationFrame(Sample);
        void Sample(TimeSpan now)
        {
            // Frames scheduled by an older roll, or by a roll cancelled by ApplyWheelOffset, find
            // a different or missing generation and stop.
            if (!_rollGeneration.TryGetValue(sv, out var g) || g != gen) return;
            // Time is measured from the first frame's timestamp, so any delay before that frame is
            // not counted in the glide.
            start ??= now;
            var t = (now - start.Value).TotalSeconds;
            if (t >= duration)
            {
                // Landing through ApplyWheelOffset also clears the rolling mark, which lets the
                // scroll hook track the selection again.
                ApplyWheelOffset(wheel);   // landing = exact final offset
                return;
            }
            // Interpolates from the start offset with the spring's progress, which may pass 1 and
            // overshoot before settling.
            sv.Offset = new Vector(sv.Offset.X, from + (to - from) * RevealSpring.Value(t));
            top.RequestAnimationFrame(Sample);
        }
    }

    /// <summary>The three revealable groups' parts.</summary>
    private (RemindRevealPanel Reveal, Control ChevUp, Control ChevDown)[] RevealParts() => new (RemindRevealPanel Reveal, Control ChevUp, Control ChevDown)[]
    {
        (CalendarReveal, CalendarChevronUp, CalendarChevronDown),
        (DateReveal, DateChevronUp, DateChevronDown),
        (TimeReveal, TimeChevronUp, TimeChevronDown),
    };

    /// <summary>Apply a toggle's change, then pin each group whose shown
    /// state flipped (its content and both chevrons) so it springs from its
    /// old place to its new one. The height change of every group feeds
    /// the pin: the total and the part above each group, anchored by the
    /// popover's vertical alignment.</summary>
    private void RunExpansion(Action change)
    {
        var parts = RevealParts();
        // Capture each group's shown class and reveal progress before the change runs, because the
        // flip test and the deltas compare against these old values.
        var wasShown = parts.Select(p => p.Reveal.Classes.Contains("shown")).ToArray();
        // The reveal progress may sit between 0 and 1 mid-spring, so deltas are taken from where
        // the group really is, not from its old class.
        var revealWas = parts.Select(p => p.Reveal.Reveal).ToArray();

        change();

        // How the popover is aligned in its host decides which part stays put: 0 keeps the top
        // fixed, 0.5 the center, 1 the bottom.
        var anchor = VerticalAlignment switch
        {
            VerticalAlignment.Center => 0.5,
            VerticalAlignment.Bottom => 1.0,
            _ => 0.0,
        };

        var deltas = new double[parts.Length];
        for (int k = 0; k < parts.Length; k++)
        {
            var reveal = parts[k].Reveal;
            if (!reveal.IsVisible || reveal.Parent is not RemindRevealStack stack) continue;
            // A hidden or never-measured group may report no height. It is measured at the stack's
            // width, or the popover's Width before the first layout, with unbounded height, so its
            // delta is not zero.
            if (!reveal.IsMeasureValid || reveal.DesiredSize.Height <= 0)
                reveal.Measure(new Size(stack.Bounds.Width > 0 ? stack.Bounds.Width : Width, double.PositiveInfinity));
            var shown = reveal.Classes.Contains("shown") ? 1.0 : 0.0;
            // Signed height change from the current progress to the new state. For example, a
            // group opening from 0 with spacing 8 and height 120 adds 128; one at progress 0.5
            // closing removes 64.
            deltas[k] = (shown - revealWas[k]) * (stack.Spacing + reveal.DesiredSize.Height);
        }

        var totalDelta = deltas.Sum();
        var aboveDelta = 0.0;
        for (int i = 0; i < parts.Length; i++)
        {
            var on = parts[i].Reveal.Classes.Contains("shown");
            if (on != wasShown[i])
            {
                Pin(parts[i].Reveal, on, totalDelta, aboveDelta, anchor);
                Pin(parts[i].ChevUp, on, totalDelta, aboveDelta, anchor);
                Pin(parts[i].ChevDown, !on, totalDelta, aboveDelta, anchor);
            }
            // Added after the pin call, so group i sees only the change of the groups above it.
            aboveDelta += deltas[i];
        }
    }

    /// <summary>Jump the control's translate to the pin's start, then spring
    /// it to the pin's target. A removal resets to zero once its spring
    /// settled, unless something else took the transform over meanwhile.</summary>
    private static void Pin(Control control, bool inserting, double totalDelta, double aboveDelta, double anchor)
    {
        if (control.RenderTransform is not TranslateTransform tt)
        {
            tt = new TranslateTransform();
            control.RenderTransform = tt;
        }
        var (from, to) = RemindComposer.RevealPin(inserting, tt.Y, totalDelta, aboveDelta, anchor);
        // Transitions are cleared before setting the start, so the jump to the start is instant
        // and only the move to the target animates.
        tt.Transitions = null;
        tt.Y = from;
        tt.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = RevealSpring.Settling,
                Easing = RevealSpring,
            },
        };
        tt.Y = to;
        if (inserting) return;
        DispatcherTimer.RunOnce(() =>
        {
            // Reset only if this transform is still attached and has reached its target. A newer
            // pin or transform that took over in the meantime is left alone.
            if (!ReferenceEquals(control.RenderTransform, tt) || Math.Abs(tt.Y - to) > 0.01) return;
            tt.Transitions = null;
            tt.Y = 0;
        }, RevealSpring.Settling + TimeSpan.FromMilliseconds(16));
    }

    private static void NotifyScheduleFailed()
        => UserPrompt.Notify(AppCopy.L("remind.scheduleFailed"), null, AppCopy.L("common.ok"));

    private async void OnSet(object? sender, RoutedEventArgs e)
    {
        // A failed schedule still shows the notice and then falls through to the close check.
        if (!await _state.ScheduleCurrentAsync()) NotifyScheduleFailed();
        // Completed fires only if the state says this set should close; otherwise the popover
        // stays open.
        if (_state.ClosesAfterSet) Completed?.Invoke();
    }

    private async void OnTagClick(object? sender, RoutedEventArgs e)
    {
        // A tag tap while a schedule is running is ignored.
        if (_state.IsBusy) return;
        if (!await _state.ScheduleCurrentAsync()) NotifyScheduleFailed();
        if (_state.ClosesAfterSet) Completed?.Invoke();
    }

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        if (!await _state.ScheduleCurrentAsync()) NotifyScheduleFailed();
        // IsLast is read before MoveNext, so Next on the final mail completes instead of moving
        // on.
        if (_state.IsLast)
        {
            Completed?.Invoke();
            return;
        }
        _state.MoveNext();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Dismissed?.Invoke();
}
