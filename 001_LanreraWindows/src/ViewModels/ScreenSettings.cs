namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// 표시 설정의 도달점 — 스크롤 줄 수·동작 줄이기를 ViewModel 에 건넨다
    /// </summary>
    public static class ScreenSettings
    {
        private static IScreenSettings? _impl;

        /// <summary>
        /// 외부 배선이 구현을 주입한다
        /// </summary>
        public static void Use(IScreenSettings impl)
        {
            _impl = impl;
        }

        /// <summary>
        /// 마우스 휠 한 칸의 줄 수 — 구현이 없으면 3
        /// </summary>
        public static int WheelScrollLines => _impl?.WheelScrollLines ?? 3;

        /// <summary>
        /// 동작 줄이기가 켜졌는지 — 구현이 없으면 false
        /// </summary>
        public static bool ReduceMotion => _impl?.ReduceMotion ?? false;
    }
}
