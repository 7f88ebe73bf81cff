/*
 * Runs the recipient text box's suggestion popup. Typing, or a change to AutoCompleteOptions,
 * calls UpdateFilter, which picks a suggestion list from the ComposeViewModel in DataContext and
 * opens the popup only when that list has items. Keys, double-taps and pointer presses either move
 * the selection in FilteredList or call ApplySelectedSuggestion, which writes the chosen
 * DisplayName back into the view model's CurrentTextField. The popup is closed on lost focus,
 * Escape, a press outside PopupHost, and after every apply. Shift shortcuts and Tab move focus to
 * other compose fields through PersonaComposeHost.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.EmailControl
{
    /// <summary>
    /// Typing-filtered popup above a single-line text box (recipients) — mirrors WPF <c>AutoCompleteControl</c>.
    /// </summary>
    public partial class AutoCompleteControl : UserControl
    {
        /// <summary>
        /// Source of the suggestions offered after a "from:" prefix; setting it re-runs the filter.
        /// </summary>
        public static readonly StyledProperty<IEnumerable<AutoCompleteSuggestion>?> AutoCompleteOptionsProperty =
            AvaloniaProperty.Register<AutoCompleteControl, IEnumerable<AutoCompleteSuggestion>?>(nameof(AutoCompleteOptions));

        public IEnumerable<AutoCompleteSuggestion>? AutoCompleteOptions
        {
            get => GetValue(AutoCompleteOptionsProperty);
            set => SetValue(AutoCompleteOptionsProperty, value);
        }

        public AutoCompleteControl()
        {
            InitializeComponent();
            // Registered with handledEventsToo set to true, so presses that child controls have
            // already handled still reach the outside-click check.
            AddHandler(InputElement.PointerPressedEvent, OnMainGridPointerPressed, RoutingStrategies.Bubble, true);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Reacts only to this control's own property, so the popup follows the new options at
            // once without waiting for a keystroke.
            if (change.Property == AutoCompleteOptionsProperty)
            {
                UpdateFilter();
            }
        }

        public string? Text => MainBox.Text;

        /// <summary>
        /// Replaces the whole box text with the token; nothing already typed is kept.
        /// </summary>
        public void AppendToText(string token) => MainBox.Text = token;

        private void OnMainTextChanged(object? sender, TextChangedEventArgs e) => UpdateFilter();

        /// <summary>
        /// Keeps Tab and Shift+Tab inside the message composer: focus, Shift+Q subject, Shift+R send, Shift+T / Shift+Return tags.
        /// </summary>
        private void OnHeaderLineKeyDown(object? sender, KeyEventArgs e)
        {
            // Checked as a flag, so Shift still counts when Ctrl or Alt is also held.
            var isShift = (e.KeyModifiers & KeyModifiers.Shift) != 0;

            if (isShift)
            {
                switch (e.Key)
                {
                    case Key.Q:
                        e.Handled = true;
                        PersonaComposeHost.FocusSubjectField();
                        return;

                    case Key.R:
                        e.Handled = true;
                        PersonaComposeHost.FocusSendButton();
                        return;

                    case Key.T:
                    case Key.Return:
                        e.Handled = true;
                        PersonaComposeHost.FocusTagsField();
                        return;
                }
            }

            // Shift combinations matched above have already returned, so this switch sees the
            // remaining keys.
            switch (e.Key)
            {
                case Key.Tab when isShift:
                    e.Handled = true;
                    PersonaComposeHost.FocusSendButton();
                    break;

                case Key.Tab:
                    e.Handled = true;
                    PersonaComposeHost.FocusSubjectField();
                    break;

                case Key.Down:
                    if (Popup.IsOpen && FilteredList.ItemCount > 0 && FilteredList.SelectedIndex < FilteredList.ItemCount - 1)
                    {
                        // Math.Max turns "no selection" (-1) into the first item; the guard above
                        // stops the index at the last item.
                        FilteredList.SelectedIndex = Math.Max(0, FilteredList.SelectedIndex + 1);
                    }
                    // Down is consumed even when the popup is closed, so it never moves the caret
                    // or focus.
                    e.Handled = true;
                    break;

                case Key.Up:
                    if (Popup.IsOpen && FilteredList.ItemCount > 0 && FilteredList.SelectedIndex > 0)
                    {
                        FilteredList.SelectedIndex -= 1;
                    }
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // Enter is left unhandled when no popup is showing, so it reaches other
                    // handlers.
                    if (Popup.IsOpen)
                    {
                        ApplySelectedSuggestion();
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    if (Popup.IsOpen)
                    {
                        Popup.IsOpen = false;
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void OnMainLostFocus(object? sender, RoutedEventArgs e)
        {
            Popup.IsOpen = false;
        }

        private void OnPopupClosed(object? sender, System.EventArgs e)
        {
            // IsOpen reset is handled in cleanup.
        }

        private void OnFilteredListDoubleTapped(object? sender, TappedEventArgs e) => ApplySelectedSuggestion();

        private void OnFilteredListKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    ApplySelectedSuggestion();
                    e.Handled = true;
                    break;
                // Tab and Escape close the popup without applying the highlighted suggestion.
                case Key.Tab:
                    Popup.IsOpen = false;
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Popup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        private void OnMainGridPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (Popup.IsOpen)
            {
                var pt = e.GetPosition(PopupHost);
                // Only a press outside PopupHost's bounds closes the popup; presses on the list
                // leave it open.
                if (!PopupHost.Bounds.Contains(pt))
                {
                    Popup.IsOpen = false;
                }
            }
        }

        private void ApplySelectedSuggestion()
        {
            try
            {
                // With no view model or no highlighted suggestion there is nothing to insert, so
                // the popup is simply closed.
                if (DataContext is not ComposeViewModel vm ||
                    FilteredList.SelectedItem is not AutoCompleteSuggestion sugg)
                {
                    Popup.IsOpen = false;
                    return;
                }

                var text = vm.CurrentTextField ?? "";
                var caret = Math.Min(text.Length, MainBox.CaretIndex);
                var lastSemi = text.LastIndexOf(';', Math.Max(0, caret - 1));
                var lastComma = text.LastIndexOf(',', Math.Max(0, caret - 1));
                var separatorPos = Math.Max(lastSemi, lastComma);

                var token = sugg.DisplayName ?? "";
                if (separatorPos >= 0)
                {
                    var head = text.Substring(0, separatorPos + 1);
                    // Head always ends with the separator that was found, so exactly one space is
                    // added before the token.
                    if (!head.EndsWith(' ') &&
                        !head.EndsWith(',') &&
                        !head.EndsWith(';'))
                    {
                        head += " ";
                    }
                    else if (head.EndsWith(',') || head.EndsWith(';'))
                    {
                        head += " ";
                    }
                    vm.CurrentTextField = head + token + ";";
                    // The caret goes to the end so the next recipient is typed after the new ";".
                    MainBox.CaretIndex = vm.CurrentTextField.Length;
                }
                else
                {
                    // Without a separator the whole field is replaced by the single token.
                    vm.CurrentTextField = token + ";";
                    MainBox.CaretIndex = vm.CurrentTextField.Length;
                }
            }
            catch { }
            finally
            {
                // Runs after every path, including exceptions, so the popup never stays open and
                // focus returns to the text box.
                Popup.IsOpen = false;
                MainBox.Focus();
            }
        }

        private void UpdateFilter()
        {
            try
            {
                if (DataContext is not ComposeViewModel vm)
                {
                    Popup.IsOpen = false;
                    return;
                }

                // The view model's CurrentTextField is read, not MainBox.Text, and the caret is
                // clamped to its length so the slice below cannot go out of range.
                var text = vm.CurrentTextField ?? "";
                var caret = Math.Min(Math.Max(0, MainBox.CaretIndex), text.Length);
                if (text.Length == 0)
                {
                    Popup.IsOpen = false;
                    FilteredList.ItemsSource = null;
                    return;
                }

                var prefix = "";
                // Only text before the caret is checked, lowercased with ordinal comparison, so
                // "To:" and "TO:" both match "to:".
                var lower = text[..caret].ToLowerInvariant();
                if (lower.EndsWith("from:", StringComparison.Ordinal))
                {
                    prefix = "from:";
                }
                else if (lower.EndsWith("to:", StringComparison.Ordinal))
                {
                    prefix = "to:";
                }
                else if (lower.EndsWith("cc:", StringComparison.Ordinal))
                {
                    prefix = "cc:";
                }
                else if (lower.EndsWith("bcc:", StringComparison.Ordinal))
                {
                    prefix = "bcc:";
                }

                IEnumerable<AutoCompleteSuggestion>? suggs = null;
                if (!string.IsNullOrEmpty(prefix))
                {
                    switch (prefix)
                    {
                        case "from:":
                            // "from:" filters the bound options by a fixed marker in DisplayName;
                            // with no options bound the list is null and the popup stays closed.
                            suggs = AutoCompleteOptions is null
                                ? null
                                : System.Linq.Enumerable.Where(
                                    AutoCompleteOptions,
                                    o => o.DisplayName.Contains("<My mailbox account>", StringComparison.Ordinal));
                            break;
                        case "to:":
                            suggs = vm.To;
                            break;
                        case "cc:":
                            suggs = vm.CC;
                            break;
                        case "bcc:":
                            suggs = vm.BCC;
                            break;
                    }
                }
                else
                {
                    // With no header prefix, the view model's general filtered list is shown.
                    suggs = vm.Filtered;
                }

                FilteredList.ItemsSource = suggs;
                // A collection's Count is used when available; otherwise Any is tried on the
                // sequence, with null treated as empty.
                var hasItems = suggs is System.Collections.ICollection c ? c.Count > 0 : System.Linq.Enumerable.Any(suggs ?? System.Linq.Enumerable.Empty<AutoCompleteSuggestion>());
                Popup.IsOpen = hasItems;
            }
            catch
            {
                // Any failure while filtering hides the popup instead of showing a partial list.
                Popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Moves keyboard focus into the list: Down selects the first item and Up the last, both
        /// consumed even when the list is empty.
        /// </summary>
        private void OnMainKeyDownForNav(object? sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    FilteredList.Focus();
                    if (FilteredList.ItemCount > 0)
                    {
                        FilteredList.SelectedIndex = 0;
                    }
                    e.Handled = true;
                    break;
                case Key.Up:
                    FilteredList.Focus();
                    if (FilteredList.ItemCount > 0)
                    {
                        FilteredList.SelectedIndex = FilteredList.ItemCount - 1;
                    }
                    e.Handled = true;
                    break;
            }
        }
    }
}
