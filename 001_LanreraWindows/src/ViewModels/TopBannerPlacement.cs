namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// TopBanner 배치의 산술 — 폭, 세로 자리, 오프셋, 투명도
    /// UI 비의존 순수 산술이다
    /// </summary>
    public static class TopBannerPlacement
    {
        /// <summary>
        /// 상단 띠 아래의 틈
        /// </summary>
        public const double TopGap = 8.0;

        /// <summary>
        /// 호스트 가장자리와의 가로 틈
        /// </summary>
        public const double HorizontalInset = 20.0;

        /// <summary>
        /// 접힘 — 카드가 창 밖으로 사라진 자리(음수)
        /// </summary>
        public static double HiddenOffset(double cardHeight)
        {
            // Negative heights count as zero; a 60-high card hides at -68.
            return -(TopGap + Math.Max(0, cardHeight));
        }

        /// <summary>
        /// progress(0 숨김 ~ 1 펼침) 위치
        /// </summary>
        public static double OffsetAt(double progress, double cardHeight)
        {
            // Progress is not clamped here; 0 gives the hidden offset, 1 gives 0, and 0.5 with a
            // 60-high card gives -34.
            return HiddenOffset(cardHeight) * (1 - progress);
        }

        /// <summary>
        /// progress 투명도 — 0 과 1 사이로 자른다
        /// </summary>
        public static double OpacityAt(double progress)
        {
            return Math.Clamp(progress, 0, 1);
        }

        /// <summary>
        /// 카드 폭 — 창 폭에서 양쪽 가로 틈을 뺀 자리(Width - 40)
        /// </summary>
        public static double CardWidth(double hostWidth)
        {
            // A host narrower than 40 gives a zero width, never negative.
            return Math.Max(0, hostWidth - 2 * HorizontalInset);
        }

        /// <summary>
        /// 카드의 세로 자리 — 상단 띠의 아래 한 틈(TopBar.Height + 8)
        /// </summary>
        public static double CardTop(double titleStripHeight)
        {
            return Math.Max(0, titleStripHeight) + TopGap;
        }
    }
}
