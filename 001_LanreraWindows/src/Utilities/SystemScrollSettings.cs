using System;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Utilities
{
    /// <summary>
    /// Windows 시스템 행 스크롤 + 트랙패드 감도 통합 관리
    /// </summary>
    public static class SystemScrollSettings
    {
        public const double ReferenceLineHeight = 10.0;     // 기준 감도 (3행)
        /// <summary>
        /// 3 lines × 10/3 comes to 10, which equals ReferenceLineHeight, so the default setting
        /// gives a ratio of 1.
        /// </summary>
        private const double PointsPerLine = 10.0 / 3.0;    // WheelScrollLines=3일 때 기준 감도와 같아진다

        private static double? _cachedLineHeight;
        public static double SystemLineHeight
        {
            // The value is cached until Invalidate. Call Invalidate after the system wheel setting
            // changes.
            get => _cachedLineHeight ??= RefreshLineHeight();
        }

        /// <summary>
        /// 시스템 설정에 따른 트랙패드 속도 비율
        /// </summary>
        public static double SystemSpeedRatio =>
            Math.Max(0.4, SystemLineHeight / ReferenceLineHeight);

        // 트랙패드 delta 보정
        public static double AdjustedTrackpadDelta(double raw, double weight) =>
            raw * SystemSpeedRatio * weight;

        // 휠 delta 보정 (시스템 줄 높이를 곱한다)
        public static double AdjustedWheelDelta(double raw, double weight) =>
            raw * SystemLineHeight * weight;

        // 가로 트랙패드 delta 방향 보정
        public static double DirectionAdjustedHorizontalDelta(double raw, bool inverted = false) =>
            inverted ? raw : -raw;

        public static void Invalidate() => _cachedLineHeight = null;

        // ── Private Helpers ──

        /// <summary>
        /// 시스템 휠 스크롤 줄 수(WheelScrollLines)로 줄 높이를 구한다. 읽지 못하거나 0 이하이면
        /// 기본값 3줄로 보고, 결과는 최소 6으로 맞춘다.
        /// </summary>
        private static double RefreshLineHeight()
        {
            double lines;
            try { lines = ScreenSettings.WheelScrollLines; }
            catch { lines = 3; }
            if (lines <= 0) lines = 3;
            // For example, 1 line gives 3.33, which is raised to 6, while 5 lines gives 16.67.
            return Math.Max(6d, lines * PointsPerLine);
        }
    }
}
