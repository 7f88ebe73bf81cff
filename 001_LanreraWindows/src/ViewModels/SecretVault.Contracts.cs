namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// 기기가 비밀을 지키는 곳이다 — 플랫폼별 보관소 뒤의 얇은 계약
    /// </summary>
    public static class SecretVault
    {
        /// <summary>
        /// 주입된 플랫폼 구현
        /// </summary>
        private static ISecretVault? _impl;

        /// <summary>
        /// 외부 배선이 플랫폼 구현을 주입한다
        /// </summary>
        public static void Use(ISecretVault impl)
        {
            _impl = impl;
        }

        /// <summary>
        /// 구현이 주입되어 있는지
        /// </summary>
        public static bool IsAvailable => _impl is not null;

        /// <summary>
        /// 플랫폼 보관소를 연다 — 구현이 없으면 InvalidOperationException 을 던진다
        /// </summary>
        public static ISecretVault Open()
        {
            // Callers that can go without a vault check IsAvailable first rather than catching
            // this.
            return _impl
                ?? throw new InvalidOperationException("자격 증명 저장소 구현이 배선되지 않았다");
        }
    }
}
