namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// 저장된 자격 증명 한 건
    /// </summary>
    public sealed record VaultEntry(string Resource, string UserName, string Password);

    /// <summary>
    /// 자격 증명 보관소의 대상 항목을 찾지 못했을 때 던진다
    /// </summary>
    public sealed class SecretNotFoundException : Exception
    {
        /// <summary>
        /// Resource and user name go into the message text, never the password.
        /// </summary>
        public SecretNotFoundException(string resource, string userName)
            : base($"자격 증명 없음: {resource} / {userName}")
        {
        }
    }
}
