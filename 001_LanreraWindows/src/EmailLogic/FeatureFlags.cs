/*
 * Holds process-wide switches as settable static properties; StreamService reads StreamV1 once,
 * when it is constructed.
 */
namespace Lanrera.Windows.EmailLogic
{
    /// <summary>
    /// Feature flags.
    /// </summary>
    public static class FeatureFlags
    {
        public static bool StreamV1 { get; set; } = true;

        public static bool AiSummaryV2 { get; set; } = false;

        public static bool NewOutboxPipeline { get; set; } = false;
    }
}
