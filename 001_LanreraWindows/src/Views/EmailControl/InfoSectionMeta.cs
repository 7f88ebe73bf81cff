/*
 * Maps each InfoSection to a stored string, a localized title and resource brush key names, and
 * each EmailPickerSortKey to a localized menu title, and also holds fixed lists of sections and
 * sort keys. Titles go through InfoLoc, which fetches a LocalizationManager from AppServices and
 * caches it once found; without one, the key text itself is returned. RawValue and FromRaw
 * round-trip the four known sections, but they treat unknown input differently: RawValue falls
 * back to "sameSender", while FromRaw returns null.
 */
using System.Collections.Generic;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Views.EmailControl
{
    public static class InfoSectionMeta
    {
        private static string L(string key) => InfoLoc.L(key);

        // persistence raw
        public static string RawValue(InfoSection s) => s switch
        {
            InfoSection.SameSender   => "sameSender",
            InfoSection.SentToSender => "sentToSender",
            InfoSection.RelatedInbox => "relatedInbox",
            InfoSection.RecentViewed => "recentViewed",
            _ => "sameSender",
        };

        /// <summary>
        /// Null or any unlisted string gives null, so callers pick their own default; matching is
        /// exact, so "SameSender" with a capital S also gives null.
        /// </summary>
        public static InfoSection? FromRaw(string? raw) => raw switch
        {
            "sameSender"   => InfoSection.SameSender,
            "sentToSender" => InfoSection.SentToSender,
            "relatedInbox" => InfoSection.RelatedInbox,
            "recentViewed" => InfoSection.RecentViewed,
            _              => null,
        };

        /// <summary>
        /// An out-of-range enum value gives an empty title here, whereas the brush-key methods fall
        /// back to the SameSender key.
        /// </summary>
        public static string DisplayTitle(InfoSection s) => s switch
        {
            InfoSection.SameSender   => L("info.fromSameSender"),
            InfoSection.SentToSender => L("info.sentToSender"),
            InfoSection.RelatedInbox => L("info.relatedInInbox"),
            InfoSection.RecentViewed => L("info.recentlyViewed"),
            _                        => string.Empty,
        };

        /// <summary>
        /// Returns a resource key name rather than a brush; an out-of-range value reuses the
        /// SameSender key, so the result is never empty.
        /// </summary>
        public static string AccentBrushKey(InfoSection s) => s switch
        {
            InfoSection.SameSender   => "LanreraInfoSectionSameSenderBrush",
            InfoSection.SentToSender => "LanreraInfoSectionSentToSenderBrush",
            InfoSection.RelatedInbox => "LanreraInfoSectionRelatedInboxBrush",
            InfoSection.RecentViewed => "LanreraInfoSectionRecentViewedBrush",
            _                        => "LanreraInfoSectionSameSenderBrush",
        };

        /// <summary>흐린 accent 채움 브러시 키</summary>
        public static string AccentFillBrushKey(InfoSection s) => s switch
        {
            InfoSection.SameSender   => "LanreraInfoSectionSameSenderFillBrush",
            InfoSection.SentToSender => "LanreraInfoSectionSentToSenderFillBrush",
            InfoSection.RelatedInbox => "LanreraInfoSectionRelatedInboxFillBrush",
            InfoSection.RecentViewed => "LanreraInfoSectionRecentViewedFillBrush",
            _                        => "LanreraInfoSectionSameSenderFillBrush",
        };

        /// <summary>
        /// An out-of-range sort key shows the same title as DateDesc.
        /// </summary>
        public static string SortMenuTitle(EmailPickerSortKey key) => key switch
        {
            EmailPickerSortKey.DateDesc => L("info.newestFirst"),
            EmailPickerSortKey.DateAsc => L("info.oldestFirst"),
            EmailPickerSortKey.FromAZ => L("info.fromAZ"),
            EmailPickerSortKey.SubjectAZ => L("info.subjectAZ"),
            _ => L("info.newestFirst"),
        };

        /// <summary>정보 탭 전체</summary>
        public static readonly InfoSection[] AllCases = new[]
        {
            InfoSection.SameSender,
            InfoSection.SentToSender,
            InfoSection.RelatedInbox,
            InfoSection.RecentViewed,
        };

        /// <summary>
        /// Holds two of the four sections; a HashSet keeps no order, so iterate AllCases and filter
        /// when display order matters.
        /// </summary>
        public static readonly HashSet<InfoSection> ComposeSections = new()
        {
            InfoSection.SameSender,
            InfoSection.RecentViewed,
        };

        public static readonly EmailPickerSortKey[] AllSortKeys = new[]
        {
            EmailPickerSortKey.DateDesc,
            EmailPickerSortKey.DateAsc,
            EmailPickerSortKey.FromAZ,
            EmailPickerSortKey.SubjectAZ,
        };
    }

    internal static class InfoLoc
    {
        /// <summary>
        /// Stays null until a lookup succeeds, so a failed lookup is tried again on the next
        /// access.
        /// </summary>
        private static Lanrera.Windows.Utilities.LocalizationManager? _cached;

        private static Lanrera.Windows.Utilities.LocalizationManager? Manager
        {
            get
            {
                if (_cached != null) return _cached;
                // Any exception from the service lookup is swallowed; Manager then returns null
                // and L falls back to the key.
                try { _cached = Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.Utilities.LocalizationManager>(); } catch { }
                return _cached;
            }
        }

        /// <summary>
        /// With no manager, or a null result from it, the key is returned as is: L("info.fromAZ")
        /// yields "info.fromAZ".
        /// </summary>
        public static string L(string key) => Manager?.L(key) ?? key;
        /// <summary>
        /// Uses the same fallback; without a manager the args are ignored and the key comes back
        /// unformatted.
        /// </summary>
        public static string L(string key, params object?[] args) => Manager?.L(key, args) ?? key;
    }
}
