using System;
using System.IO;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// Width maths of the main reading layout (navigator | divider | mail list | divider | reading
    /// pane) and the list width the user last dragged, kept across runs.
    /// </summary>
    public static class MainPaneLayout
    {
        /// <summary>The list column's width until the user drags the divider.</summary>
        public const double DefaultListWidth = 404;

        public const double MinListWidth = 280;

        public const double MinReadingWidth = 360;

        /// <summary>The fixed divider between the list and the reading pane.</summary>
        public const double DividerWidth = 1;

        private static readonly GuardedJsonFile<PaneState> _file = new(
            () => Path.Combine(AppDataFolder.Root, "main-pane-layout.json"), "창분할");

        private static bool _loaded;
        private static double? _saved;

        /// <summary>The remembered list width; null while the user never dragged it.</summary>
        public static double? Saved
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    _saved = _file.Load()?.ListWidth;
                }
                return _saved;
            }
        }

        /// <summary>The span list, divider and reading pane share: the pane grid minus the
        /// navigator and its divider when shown.</summary>
        public static double AreaWidth(double paneTotal, double navWidth, bool navDividerVisible)
            => Math.Max(0, paneTotal - Math.Max(0, navWidth) - (navDividerVisible ? DividerWidth : 0));

        /// <summary>The list width for an area: the saved (or default) width, clamped so the
        /// reading pane keeps its minimum; the list floor wins in a too-narrow area.</summary>
        public static double ListWidth(double areaWidth, double? saved)
            => Clamp(saved ?? DefaultListWidth, areaWidth);

        /// <summary>During a live window resize the list keeps the width it has on screen; the
        /// settle pass writes the computed width afterwards.</summary>
        public static double HeldListWidth(double computedList, double currentColumnWidth)
            => currentColumnWidth > 0 ? currentColumnWidth : computedList;

        /// <summary>The list width a divider drag asks for: the width at the grab plus the
        /// pointer's travel, clamped like <see cref="ListWidth"/>.</summary>
        public static double DraggedListWidth(double paneTotal, double navWidth, double grabListWidth, double delta)
            => Clamp(grabListWidth + delta, AreaWidth(paneTotal, navWidth, navWidth > 0));

        public static void Remember(double listWidth)
        {
            _loaded = true;
            _saved = listWidth;
        }

        /// <summary>Writes the remembered width to the settings file.</summary>
        public static void Persist()
        {
            if (Saved is not double width)
            {
                return;
            }
            var snapshot = new PaneState { ListWidth = width };
            _file.Save(() => snapshot, null);
        }

        private static double Clamp(double listWidth, double areaWidth)
        {
            var maximum = Math.Max(MinListWidth, areaWidth - DividerWidth - MinReadingWidth);
            return Math.Min(Math.Max(listWidth, MinListWidth), maximum);
        }

        internal sealed class PaneState
        {
            public double? ListWidth { get; set; }
        }
    }
}
