namespace Lanrera.Windows.NetworkCanvas
{
    /// <summary>
    /// 캔버스 메일 행 동작.
    /// </summary>
    public enum MailRowAction
    {
        /// <summary>
        /// The three row actions, each applied once per account batch.
        /// </summary>
        Delete,
        Archive,
        MarkSeen,
    }
}
