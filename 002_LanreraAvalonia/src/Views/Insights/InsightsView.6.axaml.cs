/*
 * Handles the disclosure tap and the date popup's open and close events: tapping toggles the
 * property disclosure, opening the popup resets the shown month to the picker date's month and
 * refreshes the calendar, and closing clears the open flag.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lanrera.Avalonia.Services;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
    private void OnDisclosureTapped(object? sender, RoutedEventArgs e)
    {
        TogglePropertyDisclosure();
        // Marking the routed event handled keeps the tap from bubbling to ancestor controls.
        e.Handled = true;
    }

    private void OnDatePopupOpened(object? sender, EventArgs e)
    {
        // The day is pinned to 1, so a picker date on the 17th shows that month starting from its
        // first day.
        DisplayedMonth = new DateTime(DatePickerDate.Year, DatePickerDate.Month, 1);
        IsDatePopupOpen = true;
        PopulateProfileDateMonth();
        // These notifications come after the month is set and populated, so the bound text and
        // rows read current values.
        NotifyPropertyChanged(nameof(DisplayedMonthText));
        NotifyPropertyChanged(nameof(CalendarRows));
    }

    private void OnDatePopupClosed(object? sender, EventArgs e)
    {
        IsDatePopupOpen = false;
    }
}
