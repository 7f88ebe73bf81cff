namespace Lanrera.Windows.Imap.Sync
{
    /// <summary>
    /// Picks a bulk-fetch batch size based on the folder's total message count.
    /// Small folders (<= 500 msgs) use a 50-msg batch so we finish fast and the
    /// UI doesn't look frozen waiting for the first 500 envelopes. Large folders
    /// (> 50k, e.g. All Mail on a heavy Gmail account) use 500-msg batches to
    /// cut the number of round trips.
    /// </summary>
    public sealed class DynamicBatchScheduler
    {
        /// <summary>
        /// Bands are inclusive upper bounds, so 500 gives 50, 501 gives 100 and 50,001 gives 500.
        /// Zero and negative counts fall into the first band.
        /// </summary>
        public int BatchSizeFor(int folderMessageCount)
            => folderMessageCount switch
            {
                <= 500     => 50,
                <= 2_000   => 100,
                <= 10_000  => 200,
                <= 50_000  => 350,
                _          => 500,
            };
    }
}
