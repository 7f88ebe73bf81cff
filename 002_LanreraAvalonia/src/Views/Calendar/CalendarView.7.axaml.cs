/*
 * Sets up the calendar view with a view model kept by the service container under the calendar
 * navigation key, creating and storing one when none is found so later views reuse it. Once the
 * markup loads, it shows a timed notice after holiday imports and copies the calendar control's
 * error message into the error panel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanrera.Avalonia.Services;
using Lanrera.Core.Services;
using Lanrera.Windows.ViewModels;
using System;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        var logger = App.Current.Logger<CalendarView>();
        // This also fails when the stored object is some other type; either way a new view model
        // replaces it.
        if (App.Current.Services.DataContext(NavigationKeys.CalendarKey) is not CalendarViewModel viewModel)
        {
            logger.LogWarning("[CV] The CalendarView is about to be created, but DataContext is missing.");
            viewModel = ActivatorUtilities.CreateInstance<CalendarViewModel>(App.Current.Services);
            App.Current.Services.SetDataContext(NavigationKeys.CalendarKey, viewModel);
        }

        DataContext = viewModel;

        // Must run before the handlers below, because CalendarControl and the error elements come
        // from the markup.
        InitializeComponent();

        // Wire events
        CalendarControl.HolidayImported += (_, e) =>
        {
            // For example, 0 added and 3 skipped gives the "No new holidays" text.
            var text = e.ItemsAdded == 0
                ? $"No new holidays – all already saved ({e.ItemsSkipped} skipped)"
                : $"Imported: {e.ItemsAdded} added, {e.ItemsSkipped} skipped";
            App.Current.FlashNotification(text, DateTime.Now.AddSeconds(4));
        };

        CalendarControl.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name != nameof(CalendarControl.ErrorMessage))
                return;

            if (CalendarControl.ErrorMessage is { } msg)
            {
                ErrorIcon.IsVisible = ErrorText.IsVisible = ErrorPanel.IsVisible = true;
                ErrorText.Text = msg;
                return;
            }

            // A null message hides the icon, text and panel together.
            ErrorIcon.IsVisible = ErrorText.IsVisible = ErrorPanel.IsVisible = false;
        };
    }
}
