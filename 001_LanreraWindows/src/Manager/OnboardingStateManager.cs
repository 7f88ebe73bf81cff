/*
 * Keeps one process-wide record of onboarding progress and writes each change of its observable
 * properties to a JSON file under the app data folder. The constructor loads stored values with
 * _loading raised, so the generated change hooks skip saving while they are applied. After that,
 * every hook saves at once. Saves go through a lazily built guarded JSON file, which receives a
 * snapshot factory and MergeRecovered. MergeRecovered folds another stored state into memory and
 * keeps the furthest progress. Reset and the Mark methods only set properties, and the hooks
 * persist them.
 */
#nullable enable

using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using System.IO;
using System.Text.Json;

namespace Lanrera.Windows.Manager
{
    public sealed partial class OnboardingStateManager : ObservableObject
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the constructor, and so Load, only once, even
        /// when Shared is first read from several threads.
        /// </summary>
        private static readonly Lazy<OnboardingStateManager> _lazy = new(() => new OnboardingStateManager());

        public static OnboardingStateManager Shared => _lazy.Value;

        [ObservableProperty] private int _currentPage = 0;
        [ObservableProperty] private bool _hasLoggedIn = false;
        [ObservableProperty] private bool _hasReachedAIPersona = false;
        [ObservableProperty] private bool _isAIOnboardingCompleted = false;
        [ObservableProperty] private string _lastClosedView = "onboarding";
        [ObservableProperty] private bool _hasCalledForAI = false;
        [ObservableProperty] private bool _hasPreAICompleted = false;
        [ObservableProperty] private double _aISetupStartTimestamp = 0;
        /// <summary>
        /// Raised while values are copied in from storage, so the change hooks don't write them
        /// straight back.
        /// </summary>
        private bool _loading;
        public bool IsFirstDevice { get; set; } = true;
        /// <summary>
        /// Derived, so it raises no change notification of its own. Page 5 or more, or having
        /// reached the AI persona step, counts as done.
        /// </summary>
        public bool IsOnboardingCompleted => CurrentPage >= 5 || HasReachedAIPersona;
        public bool NeedsEmailIntegration { get; set; } = false;

        private readonly string _path = Path.Combine(AppDataFolder.Root, "onboarding-state.json");

        private OnboardingStateManager()
        {
            Load();
            // Sets the persona flag when the page is already past 5. Because _loading is false
            // again here, this assignment saves at once.
            if (CurrentPage >= 5 && !HasReachedAIPersona) HasReachedAIPersona = true;
        }

        private void SaveUnlessLoading()
        {
            if (_loading) return;
            Save();
        }

        public void MarkOnboardingCompleted()
        {
            if (CurrentPage < 5) CurrentPage = 5;
            HasLoggedIn = true;
            HasReachedAIPersona = true;
        }

        public void MarkAIOnboardingCompleted() => IsAIOnboardingCompleted = true;

        public void Reset(bool preserveCompletion = false)
        {
            var completed = IsOnboardingCompleted;
            // With preserveCompletion on a finished onboarding, only the page and view are
            // rewound. Keeping HasReachedAIPersona true leaves IsOnboardingCompleted true even at
            // page 0.
            if (preserveCompletion && completed)
            {
                CurrentPage = 0; HasReachedAIPersona = true; LastClosedView = "onboarding:0"; return;
            }
            HasLoggedIn = false; CurrentPage = 0; HasReachedAIPersona = false; IsAIOnboardingCompleted = false;
            HasCalledForAI = false; HasPreAICompleted = false; AISetupStartTimestamp = 0; LastClosedView = "onboarding:0";
        }

        private void Load()
        {
            try
            {
                var data = File_.Load();
                // When there is no stored state, the field defaults stay. Any exception is logged
                // by type name only and also keeps the defaults.
                if (data is null) return;
                _loading = true;
                try
                {
                    CurrentPage = data.CurrentPage; HasLoggedIn = data.HasLoggedIn; HasReachedAIPersona = data.HasReachedAIPersona; IsAIOnboardingCompleted = data.IsAIOnboardingCompleted; LastClosedView = data.LastClosedView ?? "onboarding";
                    HasCalledForAI = data.HasCalledForAI; HasPreAICompleted = data.HasPreAICompleted; AISetupStartTimestamp = data.AISetupStartTimestamp;
                }
                finally { _loading = false; }
            }
            catch (Exception ex) { Log.Warning("[온보딩] 상태 담기 실패 — 기본값 유지 code={Code}", ex.GetType().Name); }
        }
        private GuardedJsonFile<PersistedState>? _file;
        private GuardedJsonFile<PersistedState> File_ => _file ??= new GuardedJsonFile<PersistedState>(() => _path, "[온보딩]", null, " — 기본값으로 시작");

        private void MergeRecovered(PersistedState d)
        {
            // Restores the caller's flag afterwards, so a merge that runs while already loading
            // does not clear _loading early.
            var outer = _loading; _loading = true;
            try
            {
                // Progress only moves forward: current page 2 and stored page 4 give 4, and a flag
                // set on either side stays set. A stored timestamp is taken only while none is set
                // here. LastClosedView is not merged.
                CurrentPage = Math.Max(CurrentPage, d.CurrentPage);
                HasLoggedIn |= d.HasLoggedIn; HasReachedAIPersona |= d.HasReachedAIPersona;
                IsAIOnboardingCompleted |= d.IsAIOnboardingCompleted; HasCalledForAI |= d.HasCalledForAI; HasPreAICompleted |= d.HasPreAICompleted;
                if (AISetupStartTimestamp == 0) AISetupStartTimestamp = d.AISetupStartTimestamp;
            }
            finally { _loading = outer; }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File_.Save(() => new PersistedState(CurrentPage, HasLoggedIn, HasReachedAIPersona, IsAIOnboardingCompleted, LastClosedView, HasCalledForAI, HasPreAICompleted, AISetupStartTimestamp), MergeRecovered);
            }
            catch (Exception ex) { Log.Warning("[온보딩] 상태 저장 실패 — 다음 실행에 이번 변경이 빠진다 code={Code}", ex.GetType().Name); }
        }

        /// <summary>
        /// A page change also records the view as onboarding:N, so page 3 gives onboarding:3. That
        /// assignment fires its own save hook before this Save runs.
        /// </summary>
        partial void OnCurrentPageChanged(int value) { if (_loading) return; LastClosedView = $"onboarding:{value}"; Save(); }
        partial void OnHasLoggedInChanged(bool value) => SaveUnlessLoading();
        partial void OnHasReachedAIPersonaChanged(bool value) => SaveUnlessLoading();
        partial void OnIsAIOnboardingCompletedChanged(bool value) => SaveUnlessLoading();
        partial void OnLastClosedViewChanged(string value) => SaveUnlessLoading();
        partial void OnHasCalledForAIChanged(bool value) => SaveUnlessLoading();
        partial void OnHasPreAICompletedChanged(bool value) => SaveUnlessLoading();
        partial void OnAISetupStartTimestampChanged(double value) => SaveUnlessLoading();

        private sealed record PersistedState(int CurrentPage, bool HasLoggedIn, bool HasReachedAIPersona, bool IsAIOnboardingCompleted, string? LastClosedView,
            bool HasCalledForAI, bool HasPreAICompleted, double AISetupStartTimestamp);
    }
}
