/*
 * Persists whether the navigator pane is open and whether it was auto-collapsed, as JSON under the
 * app data root unless a path is given. Load falls back to a default state with both flags false
 * when the file yields nothing. Save replaces the cached state and writes it.
 */
using System.IO;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// 네비게이터 마지막 상태 영속화.
    /// </summary>
    internal sealed class NavigatorStateStore
    {
        private readonly GuardedJsonFile<NavigatorState> _file;
        private NavigatorState _state = new();

        public NavigatorStateStore(string? path = null)
        {
            var file = path ?? Path.Combine(AppDataFolder.Root, "navigator-state.json");
            _file = new GuardedJsonFile<NavigatorState>(() => file, "네비상태");
        }

        public NavigatorState Load() { _state = _file.Load() ?? new NavigatorState(); return _state; }

        public void Save(bool isOpen, bool wasAutoCollapsed)
        {
            _state = new NavigatorState { IsOpen = isOpen, WasAutoCollapsed = wasAutoCollapsed };
            // Captures this instance, so the deferred save lambda writes exactly this state even
            // if a later Save replaces _state.
            var snapshot = _state;
            _file.Save(() => snapshot, null);
        }

        internal sealed class NavigatorState
        {
            public bool IsOpen { get; set; }
            public bool WasAutoCollapsed { get; set; }
        }
    }
}
