using System;

namespace Lanrera.Avalonia.Controls {

    // Frame clock and spoke geometry of MacSpinner: 8 spokes, the lit spoke steps clockwise once per
    // frame and the spokes behind it fade out.
    internal static class MacSpinnerFrames {
        private const int Spokes = 8;
        private const double FrameSeconds = 0.1;
        private const double DimmestOpacity = 0.25;

        /// <summary>The frame (0..7) shown at this point of the shared clock.</summary>
        public static int FrameAt(double seconds) => (int)(Math.Max(0, seconds) / FrameSeconds) % Spokes;

        public static double SpokeInner(double size) => size * 0.22;

        public static double SpokeOuter(double size) => size / 2 - SpokeThickness(size) / 2;

        public static double SpokeThickness(double size) => Math.Max(1, size * 0.09);

        /// <summary>Full opacity on the lit spoke, stepping down to the dimmest on the spoke just after it.</summary>
        public static double SpokeOpacity(int spoke, int frame) {
            int behind = ((frame - spoke) % Spokes + Spokes) % Spokes;
            return 1 - (1 - DimmestOpacity) * behind / (Spokes - 1);
        }
    }

}
