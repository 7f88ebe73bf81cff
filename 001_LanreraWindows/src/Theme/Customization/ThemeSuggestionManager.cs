/*
 * Decides whether to suggest a switch between dark and light themes, and saves two on/off flags
 * for that suggestion in a JSON file. Construction loads the flags and makes the new instance the
 * shared one. StartMonitoring then runs Evaluate after a short delay, every 30 minutes, and on
 * system appearance changes. Evaluate checks the system appearance first, falls back to the clock,
 * and publishes its outcome through change-notifying properties that Accept and Dismiss later
 * clear.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Theme.Customization
{
    public sealed class ThemeSuggestionManager : INotifyPropertyChanged
    {
        private static ThemeSuggestionManager? _shared;
        /// <summary>
        /// Creates an instance with default paths on first access; any later constructor call
        /// replaces it, because the constructor overwrites _shared.
        /// </summary>
        public static ThemeSuggestionManager Shared => _shared ??= new ThemeSuggestionManager(null);

        private readonly string _root;
        private readonly string _path;
        private IUiTimer? _timer;
        private bool _showSuggestion;
        private LanreraThemeMode _suggestedMode = LanreraThemeMode.Dark;
        private ThemeSuggestionReason _reason;
        private bool _isEnabled = true;
        private bool _isAlarmEnabled = true;

        public ThemeSuggestionManager(AppPaths? paths)
        {
            _root = paths?.RootDir ?? AppDataFolder.Root;
            _path = System.IO.Path.Combine(_root, "theme-suggestion.json");
            // The most recently constructed instance becomes Shared, including one built with
            // explicit paths.
            _shared = this;
            Load();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool ShowSuggestion { get => _showSuggestion; private set => Set(ref _showSuggestion, value); }
        public LanreraThemeMode SuggestedMode { get => _suggestedMode; private set => Set(ref _suggestedMode, value); }
        public ThemeSuggestionReason Reason { get => _reason; private set => Set(ref _reason, value); }

        public bool IsEnabled
        {
            get => _isEnabled;
            // Saves only when the value actually changes, since Set returns false for an equal
            // value.
            set { if (Set(ref _isEnabled, value)) Persist(); }
        }

        public bool IsAlarmEnabled
        {
            get => _isAlarmEnabled;
            set { if (Set(ref _isAlarmEnabled, value)) Persist(); }
        }

        public void StartMonitoring()
        {
            // Gives a first check three seconds in, on top of the recurring 30-minute one.
            UiTimer.After(TimeSpan.FromSeconds(3), Evaluate);
            _timer = UiTimer.Every(TimeSpan.FromMinutes(30), Evaluate);
            SystemSignals.AppearanceChanged += OnSystemPreferenceChanged;
        }

        public void StopMonitoring()
        {
            _timer?.Stop();
            _timer = null;
            SystemSignals.AppearanceChanged -= OnSystemPreferenceChanged;
        }

        private void OnSystemPreferenceChanged()
        {
            // Evaluation is queued on the UI thread rather than run inside the handler.
            UiThread.Post(Evaluate);
        }

        private void Evaluate()
        {
            // When either flag is off, any visible suggestion is withdrawn and no check runs.
            if (!IsEnabled || !IsAlarmEnabled)
            {
                if (ShowSuggestion) ShowSuggestion = false;
                return;
            }

            var appIsDark = LanreraThemeManager.Shared.EffectiveIsDark;

            // The system check wins: a dark system with a light app skips the time-of-day check.
            if (CheckSystemAppearance(appIsDark)) return;
            CheckTimeOfDay(appIsDark);
        }

        private bool CheckSystemAppearance(bool appIsDark)
        {
            // Only ever suggests Dark; a light system with a dark app does not return true here
            // and falls through to the clock.
            if (ThemeTokens.IsSystemDark() && !appIsDark)
            {
                SuggestedMode = LanreraThemeMode.Dark;
                Reason = ThemeSuggestionReason.System;
                ShowSuggestion = true;
                return true;
            }
            return false;
        }

        private void CheckTimeOfDay(bool appIsDark)
        {
            int hour = DateTime.Now.Hour;
            // Night runs from 20:00 through 05:59: hour 22 or 3 counts as night, and hour 6 or 19
            // counts as day.
            bool isNight = hour >= 20 || hour < 6;

            // Suggests the opposite of the current effective appearance; when they already match,
            // nothing is changed, so an earlier suggestion stays as it was.
            if (isNight && !appIsDark)
            {
                SuggestedMode = LanreraThemeMode.Dark;
                Reason = ThemeSuggestionReason.Time;
                ShowSuggestion = true;
            }
            else if (!isNight && appIsDark)
            {
                SuggestedMode = LanreraThemeMode.Light;
                Reason = ThemeSuggestionReason.Time;
                ShowSuggestion = true;
            }
        }

        public void Accept()
        {
            LanreraThemeManager.Shared.ApplyMode(SuggestedMode);
            ShowSuggestion = false;
        }

        public void Dismiss()
        {
            // Turns off the alarm flag and saves it, so Evaluate withholds suggestions until
            // IsAlarmEnabled is set true again.
            IsAlarmEnabled = false;
            ShowSuggestion = false;
        }

        private void Load()
        {
            try
            {
                var snapshot = File_.Load();
                // A null snapshot leaves both flags at their default of true.
                if (snapshot is null) return;
                // Assigns the fields directly, bypassing Set, so loading neither raises
                // PropertyChanged nor writes the file again.
                _isEnabled = snapshot.Enabled;
                _isAlarmEnabled = snapshot.AlarmEnabled;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the flags keep their defaults.
                Log.Debug("[ThemeSuggestion] 상태 담기 실패 — 기본값 code={Code}", ex.GetType().Name);
            }
        }

        private GuardedJsonFile<Snapshot>? _file;

        /// <summary>
        /// Built on first use, with the path passed as a delegate plus a log prefix.
        /// </summary>
        private GuardedJsonFile<Snapshot> File_ => _file ??= new GuardedJsonFile<Snapshot>(
            () => _path,
            "[ThemeSuggestion]");

        private void Persist()
        {
            try
            {
                // Makes sure the data folder exists before writing.
                Directory.CreateDirectory(_root);
                File_.Save(() => new Snapshot { Enabled = IsEnabled, AlarmEnabled = IsAlarmEnabled });
            }
            catch (Exception ex)
            {
                Log.Debug("[ThemeSuggestion] 상태 저장 실패 code={Code}", ex.GetType().Name);
            }
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returning false for an unchanged value lets callers skip side effects such as
            // Persist.
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        private sealed class Snapshot
        {
            /// <summary>
            /// These defaults match the manager's own field defaults of true.
            /// </summary>
            public bool Enabled { get; set; } = true;
            public bool AlarmEnabled { get; set; } = true;
        }
    }
}
