using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>
    /// Single source of truth for email filtering logic.
    /// Consolidates all filtering rules from various ViewModels.
    ///
    /// VIEW FILTER RULES (applied in order):
    /// 1. Force-included: Always show if ID is in removingEmailIds (optimistic delete animation)
    /// 2. Archive filter: If archive view, only show archived; if not, hide archived
    /// 3. Inbox type filter: If toggle enabled, filter by Received/Sent
    /// 4. Account filter: Match selected account email
    /// 5. Class filter: Match labels or inbox type (but not "mass")
    /// 6. Search filter: Match tokens against sender/email/subject
    ///
    /// ARCHIVE FILTER NOTE: When user toggles archive view, only archived emails show.
    /// This is intentional - archive and inbox are mutually exclusive views for cleanliness.
    /// Archived emails are excluded from class filters (only visible in archive view).
    /// </summary>
    public sealed class EmailFilterManager
    {
        public static EmailFilterManager Shared { get; } = new();

        private EmailFilterManager()
        {
        }

        // MARK: - Thin adapter wrappers

        /// <summary>Converts a raw string to an ArchiveCategory, or null if unrecognized.</summary>
        public static ArchiveCategory? ArchiveCategoryFromRawValue(string? raw)
        {
            switch (raw?.ToLowerInvariant())
            {
                case "received": return ArchiveCategory.Received;
                case "sent":     return ArchiveCategory.Sent;
                default:         return null;
            }
        }

        /// <summary>
        /// Post-filter instrumentation: count of emails in the filtered result that
        /// have BodyMissing == true. Updated at the end of each FilterInBackground call.
        /// </summary>
        public int LastBodyMissingCount { get; private set; }

        /// <summary>Runs FilterInBackground on a background thread via Task.Run.</summary>
        public Task<List<string>> FilterInBackgroundAsync(
            IReadOnlyList<EmailFilterDTO> dtos,
            FilterSnapshot snapshot,
            FilterContext context,
            IReadOnlySet<string> streamMemberIds,
            IReadOnlySet<string> removingEmailIds)
        {
            return Task.Run(() =>
                FilterInBackground(dtos, snapshot, context, streamMemberIds, removingEmailIds));
        }

        /// <summary>
        /// Filters DTOs using pre-resolved snapshot data.
        /// Returns matching email IDs. Pure LINQ on a value snapshot.
        /// Called from Task.Run for search/sort/filter off the main thread.
        /// </summary>
        public List<string> FilterInBackground(
            IReadOnlyList<EmailFilterDTO> dtos,
            FilterSnapshot snapshot,
            FilterContext context,
            IReadOnlySet<string> streamMemberIds,
            IReadOnlySet<string> removingEmailIds)
        {
            // ── Category filter (pre-loop) ─────────────────────────────────
            // Select only emails whose FolderRole matches the selected InboxType.
            var selectedType = snapshot.InboxType.ToLowerInvariant();
            var isDraftView = selectedType == "draft";

            bool isStarredView = selectedType == "starred";

            // A null separator splits on any whitespace, and RemoveEmptyEntries drops blanks, so
            // an all-space query gives zero tokens and turns search off.
            var tokens = snapshot.SearchText.ToLowerInvariant()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            // An empty or blank InboxName normalizes to "Mass", so the type, starred and category
            // filters below only run when no specific inbox name is selected.
            var normalizedInboxName = NormalizedInbox(snapshot.InboxName).ToLowerInvariant();
            var shouldApplyInboxTypeFilter = normalizedInboxName == "mass";
            var accountEmail = snapshot.Account;

            var isReceivedView = string.Equals(snapshot.InboxType, "Received", StringComparison.OrdinalIgnoreCase);
            var isArchiveView = selectedType == "archive";
            var archiveCategory = snapshot.ArchiveCategory;

            // All Mail scope counts only when there is at least one token; with empty search text
            // the normal folder pool and filters apply.
            var isAllMailSearch = tokens.Length > 0 && snapshot.SearchScope == MailSearchScope.AllMail;

            // ── Build selected-type variants for category filter ────────
            // Actual folder roles (e.g. "received", "sent", "draft", "trash", "spam")
            var selectedTypeVariants = new HashSet<string>(StringComparer.Ordinal) { selectedType };
            // The variants set holds the selected type, its normalized folder path and, when an
            // account is selected, its display name, all lowercased, so a label can match any of
            // those spellings.
            var normalizedFolderPath = context.NormalizedFolderPath(snapshot.InboxType)?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(normalizedFolderPath))
                selectedTypeVariants.Add(normalizedFolderPath);
            if (accountEmail != null)
            {
                var displayName = context.DisplayName(snapshot.InboxType)?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(displayName))
                    selectedTypeVariants.Add(displayName);
            }

            // ── Pool selection: choose source based on category ───────
            var isTrashView = selectedType == "trash";
            var isSpamView = selectedType == "spam";

            List<EmailFilterDTO> dtosList;
            // Pool selection decides which folders are eligible before any per-email rule runs.
            // Drafts, trash and spam only enter the pool in their own views, and an All Mail
            // search still leaves out trash and spam.
            if (isAllMailSearch)
            {
                // Search across all folders except Trash and Spam.
                dtosList = dtos.Where(d =>
                {
                    var r = FolderRole(d);
                    return r != "trash" && r != "spam";
                }).ToList();
            }
            else if (isDraftView)
                dtosList = dtos.Where(d => FolderRole(d) == "draft").ToList();
            else if (isTrashView)
                dtosList = dtos.Where(d => FolderRole(d) == "trash").ToList();
            else if (isSpamView)
                dtosList = dtos.Where(d => FolderRole(d) == "spam").ToList();
            else
                dtosList = dtos.Where(d =>
                {
                    // A null FolderRole becomes "", so emails with no role land in the general
                    // pool rather than a draft, trash or spam pool.
                    var r = FolderRole(d);
                    return r != "draft" && r != "trash" && r != "spam";
                }).ToList();

            var result = new List<string>();
            // Counted inside the closure only when body search is on, so this reports emails that
            // a body search could not check, not all emails missing a body.
            var bodyMissing = 0;
            foreach (var dto in dtosList)
                if (ApplyAllFilters(dto)) result.Add(dto.Id);

            // Assigned on every call, so concurrent background runs can overwrite each other's
            // count; the value reflects the last call to finish.
            LastBodyMissingCount = bodyMissing;
            return result;

            static string FolderRole(EmailFilterDTO dto) =>
                (dto.FolderRole ?? string.Empty).ToLowerInvariant();

            // ── Filter closure ─────────────────────────────────────────────
            bool ApplyAllFilters(EmailFilterDTO dto)
            {
                // Optimistic delete: always show emails pending removal to ensure animation completes
                if (removingEmailIds.Contains(dto.Id))
                    return true;

                // Archive filter
                if (isAllMailSearch)
                {
                    // All Mail search: skip all folder filtering — user wants
                    // to find emails regardless of which folder they're in.
                }
                else if (isArchiveView)
                {
                    // Archive view shows archived emails only; every other view hides them, unless
                    // an All Mail search is running.
                    if (!dto.IsArchived) return false;

                    // Sent is a substring test on FolderRole, so any role containing "sent" counts
                    // as sent for the archive tabs.
                    var isSent = (dto.FolderRole ?? string.Empty)
                        .ToLowerInvariant().Contains("sent");

                    switch (archiveCategory)
                    {
                        case ArchiveCategory.Received:
                            if (isSent) return false;
                            break;
                        case ArchiveCategory.Sent:
                            if (!isSent) return false;
                            break;
                        // ArchiveCategory.All keeps both sent and received archived emails.
                        default: break;
                    }
                }
                else
                {
                    if (dto.IsArchived) return false;
                }

                // Inbox type filter
                if (shouldApplyInboxTypeFilter && isReceivedView && !isAllMailSearch)
                {
                    // Only the Received view is narrowed here; this path checks FolderRole alone,
                    // without the sent-to-self exception that FilterEmails applies.
                    if (!(dto.FolderRole ?? string.Empty)
                        .ToLowerInvariant().Contains("received")) return false;
                }

                // Account filter
                if (accountEmail != null)
                {
                    var accountLower = accountEmail.ToLowerInvariant();
                    // Case-insensitive exact match; an email with a null AccountEmail never
                    // matches a selected account.
                    if (dto.AccountEmail?.ToLowerInvariant() != accountLower) return false;
                }

                // Starred filter
                if (shouldApplyInboxTypeFilter && isStarredView && !isAllMailSearch && !dto.IsFlagged) return false;

                // Category filter — select only emails whose FolderRole matches
                // the selected mailbox.
                // Categories: received, sent, important, mass, starred (flag), trash, spam
                if (!isArchiveView && !isStarredView && shouldApplyInboxTypeFilter &&
                    selectedType.Length > 0 && selectedType != "mass" && !isAllMailSearch)
                {
                    var primaryRole = (dto.FolderRole ?? string.Empty).ToLowerInvariant();

                    switch (selectedType)
                    {
                        // Standard roles are matched as substrings of FolderRole, so "received"
                        // also matches any longer role that contains it.
                        case "received":
                            // Primary roles set by importer — short-circuit fast
                            if (primaryRole.Contains("received")) break;
                            return false;
                        case "sent":
                            if (primaryRole.Contains("sent")) break;
                            return false;
                        case "important":
                            if (primaryRole.Contains("important")) break;
                            return false;
                        case "trash":
                            if (primaryRole.Contains("trash")) break;
                            return false;
                        case "spam":
                            if (primaryRole.Contains("spam")) break;
                            return false;
                        case "draft":
                            if (primaryRole.Contains("draft")) break;
                            return false;
                        default:
                            // Unknown type — fall back to label check
                            if (!dto.LabelList.Any(label =>
                            {
                                var lower = label.ToLowerInvariant();
                                return selectedTypeVariants.Any(variant =>
                                    lower == variant ||
                                    lower.StartsWith(variant + "/", StringComparison.Ordinal));
                            }))
                            {
                                var targetFolders = (dto.InboxType ?? string.Empty)
                                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                    .Where(t => t.Length > 0 && !t.Equals("mass", StringComparison.OrdinalIgnoreCase))
                                    .ToList();
                                // When neither labels nor InboxType tokens give anything to test,
                                // the email is kept. It is dropped only when it has real InboxType
                                // tokens and none of them is a selected variant.
                                if (targetFolders.Count > 0 &&
                                    !targetFolders.Any(token => selectedTypeVariants.Contains(token.ToLowerInvariant())))
                                    return false;
                            }
                            break;
                    }
                }

                // Search filter
                if (tokens.Length > 0)
                {
                    var fields = snapshot.Fields;
                    var searchSubject = fields.HasFlag(SearchFields.Subject);
                    var searchAuthor = fields.HasFlag(SearchFields.Author);
                    var searchBody = fields.HasFlag(SearchFields.Body);

                    // Fields left out of SearchFields become "", so they can never satisfy a
                    // token.
                    var sender = searchAuthor ? (dto.Sender?.ToLowerInvariant() ?? string.Empty) : string.Empty;
                    var email = searchAuthor ? (dto.Email?.ToLowerInvariant() ?? string.Empty) : string.Empty;
                    var account = searchAuthor ? (dto.AccountEmail?.ToLowerInvariant() ?? string.Empty) : string.Empty;
                    var recipients = searchAuthor ? (dto.ToRecipients?.ToLowerInvariant() ?? string.Empty) : string.Empty;
                    var subject = searchSubject ? (dto.Subject?.ToLowerInvariant() ?? string.Empty) : string.Empty;

                    if (searchBody && dto.BodyMissing)
                        bodyMissing++;

                    var bodyMatchSet = searchBody ? snapshot.BodyMatchIdsByToken : null;

                    foreach (var t in tokens)
                    {
                        // Body hits come from a precomputed token-to-ID map; a token missing from
                        // the map counts as no body hit rather than an error.
                        var tokenBodyHit = bodyMatchSet != null &&
                                           bodyMatchSet.TryGetValue(t, out var set) &&
                                           set.Contains(dto.Id);

                        // Every token must hit at least one field (AND across tokens, OR across
                        // fields). For example, "bob invoice" needs "bob" somewhere and "invoice"
                        // somewhere.
                        if (!(sender.Contains(t) || email.Contains(t) || account.Contains(t) ||
                              subject.Contains(t) || recipients.Contains(t) || tokenBodyHit))
                            return false;
                    }
                }

                return true;
            }
        }

        private static bool IsSentArchiveEmailDTO(EmailFilterDTO dto, string archiveBaseType)
        {
            var lowered = archiveBaseType.Trim().ToLowerInvariant();
            if (lowered.StartsWith("sent", StringComparison.Ordinal) || lowered.Contains("/sent"))
                return true;
            var role = dto.FolderRole?.Trim().ToLowerInvariant();
            if (role != null && role.Contains("sent"))
                return true;
            return dto.IsOutgoing;
        }

        /// <summary>Enum for category tab filtering in archive view.</summary>
        public enum ArchiveCategory { Received, Sent, All }

        /// <summary>Controls whether search queries the currently-selected
        /// mailbox only, or the full cached corpus across every folder except
        /// Trash and Spam.</summary>
        public enum MailSearchScope
        {
            /// <summary>Default: only emails in the selected mailbox are filtered.</summary>
            CurrentMailbox,
            /// <summary>Ignore mailbox boundaries so search covers the entire
            /// cached corpus, excluding Trash/Spam folders.</summary>
            AllMail
        }

        /// <summary>Which email fields to search when query is non-empty.</summary>
        [System.Flags]
        public enum SearchFields
        {
            /// <summary>
            /// Bit values must stay distinct powers of two so HasFlag tests each field
            /// independently.
            /// </summary>
            None    = 0,
            Subject = 1,
            Author  = 2,
            Body    = 4,
            All     = Subject | Author | Body
        }

        /// <summary>Immutable snapshot of all filter state, captured once on the main thread
        /// before dispatching to Task.Run, so the snapshot is always fully formed
        /// before filtering begins.</summary>
        public sealed record FilterSnapshot(
            string Account,
            string InboxType,
            string InboxName,
            IReadOnlySet<string> StatusFilters,
            string SearchText,
            ArchiveCategory ArchiveCategory,
            MailSearchScope SearchScope = MailSearchScope.CurrentMailbox,
            SearchFields Fields = SearchFields.All,
            IReadOnlyDictionary<string, IReadOnlySet<string>>? BodyMatchIdsByToken = null);

        /// <summary>Minimal DTO — only the fields read by the filter closure,
        /// plus a precomputed BodyMissing flag so the background path can tally
        /// body-not-loaded emails.</summary>
        public sealed class EmailFilterDTO
        {
            public string Id { get; }
            public string? AccountEmail { get; }
            public string? InboxType { get; }
            public string? FolderRole { get; }
            public string? Sender { get; }
            public string? Email { get; }
            public string? Subject { get; }
            public DateTime? Timestamp { get; }
            public bool IsOutgoing { get; }
            public bool IsArchived { get; }
            public bool IsFlagged { get; }
            public string? ToRecipients { get; }
            public bool BodyMissing { get; }   // true when !Body?.HasBodyContent
            public IReadOnlyList<string> LabelList { get; }

            public EmailFilterDTO(EmailEntity email)
            {
                Id = email.Id;
                AccountEmail = email.AccountEmail;
                InboxType = email.InboxType;
                FolderRole = email.FolderRole;
                Sender = email.Sender;
                Email = email.Email;
                Subject = email.Subject;
                Timestamp = email.Timestamp;
                IsOutgoing = email.IsOutgoing;
                IsArchived = email.IsArchived;
                IsFlagged = email.IsFlagged;
                ToRecipients = email.ToRecipients;
                LabelList = email.LabelList.ToArray();
                var body = email.Body;
                // A null body counts as missing, as does one without content.
                BodyMissing = body?.HasBodyContent != true;
            }

            /// <summary>Returns true if this email was sent from and to the account's own mailbox.</summary>
            public bool IsSentToSelf()
            {
                var accountLower = AccountEmail?.ToLowerInvariant().Trim();
                if (string.IsNullOrEmpty(accountLower)) return false;
                // Self-sent means the sender address equals the account, compared trimmed and
                // case-insensitively, and the account appears somewhere in the To text as a
                // substring.
                if (Email?.ToLowerInvariant().Trim() != accountLower) return false;
                var recipients = ToRecipients?.ToLowerInvariant();
                if (recipients == null) return false;
                return recipients.Contains(accountLower, StringComparison.Ordinal);
            }
        }

        #region ── Background filter support ──────────────────────────────────

        /// <summary>Immutable context snapshot so the filter closure doesn't touch
        /// view-model state. Known lookups (normalizedFolderPath, displayName) are
        /// pre-computed; others fall back to the resolver delegates.</summary>
        public sealed class FilterContext
        {
            private readonly IReadOnlyDictionary<string, string> _normalizedFolderPaths;
            private readonly IReadOnlyDictionary<string, string> _displayNames;
            private readonly HashSet<string> _defaultInboxTypesLowercased;
            private readonly System.Func<string, string>? _normalizedFolderPathResolver;
            private readonly System.Func<string, string>? _displayNameResolver;

            public FilterContext(
                IReadOnlyDictionary<string, string> normalizedFolderPaths,
                IReadOnlyDictionary<string, string> displayNames,
                IEnumerable<string> defaultInboxTypes,
                System.Func<string, string>? normalizedFolderPathResolver = null,
                System.Func<string, string>? displayNameResolver = null)
            {
                _normalizedFolderPaths = normalizedFolderPaths;
                _displayNames = displayNames;
                _defaultInboxTypesLowercased = new HashSet<string>(
                    defaultInboxTypes.Select(t => t.ToLowerInvariant()),
                    StringComparer.Ordinal);
                _normalizedFolderPathResolver = normalizedFolderPathResolver;
                _displayNameResolver = displayNameResolver;
            }

            public static FilterContext Create(
                string? inboxType,
                string? accountEmail,
                Func<string, string?> normalizedFolderPathFor,
                Func<string, string?> displayNameFor,
                IEnumerable<string> defaultInboxTypes)
            {
                // Pre-populate dictionaries for any known values; remaining
                // computed lazily via the resolver delegates if missing.
                var folderPaths = new Dictionary<string, string>(StringComparer.Ordinal);
                var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);
                // The null-forgiving inboxType is passed straight into the delegate, and the
                // result is stored under it as a dictionary key, which throws if it is null.
                if (normalizedFolderPathFor(inboxType!) is string path)
                    folderPaths[inboxType!] = path;
                if (accountEmail != null && displayNameFor != null && displayNameFor(inboxType!) is string name)
                    displayNames[inboxType!] = name;
                // The resolvers are kept so lookups for other inbox types can still be answered
                // later, on whichever thread runs the filter.
                return new FilterContext(folderPaths, displayNames, defaultInboxTypes,
                    normalizedFolderPathFor!, displayNameFor!);
            }

            /// <summary>
            /// A cached value wins; otherwise the resolver is called, and with no resolver the
            /// result is null.
            /// </summary>
            public string? NormalizedFolderPath(string inboxType) =>
                _normalizedFolderPaths.TryGetValue(inboxType, out var v) ? v
                    : _normalizedFolderPathResolver?.Invoke(inboxType);

            public string? DisplayName(string inboxType) =>
                _displayNames.TryGetValue(inboxType, out var v) ? v
                    : _displayNameResolver?.Invoke(inboxType);

            /// <summary>Is this inbox type one of the default/standard folders?</summary>
            public bool IsStandardInboxType(string type) =>
                _defaultInboxTypesLowercased.Contains(type.ToLowerInvariant());
        }

        #endregion

        /// <summary>
        /// Filters emails based on all criteria. Single source of truth for filtering logic.
        /// </summary>
        public List<EmailEntity> FilterEmails(
            IReadOnlyList<EmailEntity> emails,
            FilterSnapshot snapshot,
            FilterContext context,
            IReadOnlySet<string> removingEmailIds)
        {
            var selectedType = snapshot.InboxType.ToLowerInvariant();
            var isDraftView = selectedType == "draft";
            var isTrashView = selectedType == "trash";
            var isSpamView = selectedType == "spam";

            bool isStarredView = selectedType == "starred";

            var tokens = snapshot.SearchText.ToLowerInvariant()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            var normalizedInboxName = NormalizedInbox(snapshot.InboxName).ToLowerInvariant();
            var shouldApplyInboxTypeFilter = normalizedInboxName == "mass";
            var isSearchMode = tokens.Length > 0;
            var accountEmail = snapshot.Account;

            var isReceivedView = string.Equals(snapshot.InboxType, "Received", StringComparison.OrdinalIgnoreCase);
            var isArchiveView = selectedType == "archive";
            var archiveCategory = snapshot.ArchiveCategory;

            // ── Build selected-type variants for category filter ────────
            var selectedTypeVariants = new HashSet<string>(StringComparer.Ordinal) { selectedType };
            var normalizedFolderPath = context.NormalizedFolderPath(snapshot.InboxType)?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(normalizedFolderPath))
                selectedTypeVariants.Add(normalizedFolderPath);
            if (accountEmail != null)
            {
                var displayName = context.DisplayName(snapshot.InboxType)?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(displayName))
                    selectedTypeVariants.Add(displayName);
            }

            // ── Trash/spam folder checks ──
            var excludedFolderCategories = new HashSet<string>(new[] { "trash", "spam" },
                StringComparer.Ordinal);

            // FolderRole decides first. If it is not trash or spam, each InboxType token is
            // categorized, so "INBOX.Trash" counts as trash.
            bool IsInExcludedFolder(EmailEntity e)
            {
                var folderRole = (e.FolderRole ?? string.Empty).ToLowerInvariant();
                var inboxType = (e.InboxType ?? string.Empty).ToLowerInvariant();
                // Prefer structured FolderRole — authoritative IMAP classification
                if (folderRole == "trash" || folderRole == "spam")
                    return true;
                // Fallback: parse InboxType (comma-separated list, may contain labels)
                var tokens = inboxType.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var token in tokens)
                {
                    var cat = CategorizeInboxType(token).ToLowerInvariant();
                    if (excludedFolderCategories.Contains(cat))
                        return true;
                }
                return false;
            }

            // Drafts are never treated as trash or spam, even when their InboxType mentions those
            // folders.
            bool IsTrashEmail(EmailEntity e) =>
                !IsDraft(e) && IsInExcludedFolder(e)
                && ((e.FolderRole ?? string.Empty).ToLowerInvariant() == "trash"
                    || (e.InboxType ?? string.Empty).ToLowerInvariant().Contains("trash"));

            bool IsSpamEmail(EmailEntity e) =>
                !IsDraft(e) && IsInExcludedFolder(e)
                && ((e.FolderRole ?? string.Empty).ToLowerInvariant() == "spam"
                    || (e.InboxType ?? string.Empty).ToLowerInvariant().Contains("spam"));

            bool IsDraft(EmailEntity e) =>
                (e.FolderRole ?? string.Empty).ToLowerInvariant() == "draft";

            // ── Pool selection: choose source based on category ───────
            // Every other view excludes drafts, trash and spam.
            List<EmailEntity> dtosList;
            if (isDraftView)
                dtosList = emails.Where(IsDraft).ToList();
            else if (isTrashView)
                dtosList = emails.Where(IsTrashEmail).ToList();
            else if (isSpamView)
                dtosList = emails.Where(IsSpamEmail).ToList();
            else
                dtosList = emails.Where(e => !IsDraft(e) && !IsInExcludedFolder(e)).ToList();

            bool ApplyAllFilters(EmailEntity email)
            {
                if (removingEmailIds.Contains(email.Id))
                    return true;

                // Archive filter
                if (isArchiveView)
                {
                    if (!email.IsArchived) return false;
                    var isSent = (email.FolderRole ?? string.Empty)
                        .ToLowerInvariant().Contains("sent");
                    switch (archiveCategory)
                    {
                        case ArchiveCategory.Received:
                            if (isSent) return false;
                            break;
                        case ArchiveCategory.Sent:
                            if (!isSent) return false;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    if (email.IsArchived) return false;
                }

                // Inbox type filter
                if (shouldApplyInboxTypeFilter && isReceivedView && !isSearchMode)
                {
                    var emailInboxLower = (email.InboxType ?? string.Empty).ToLowerInvariant();
                    // Any of three signals marks an email as sent: an InboxType containing "sent",
                    // the IsOutgoing flag, or a FolderRole of "sent".
                    var looksSent = emailInboxLower.Contains("sent")
                        || email.IsOutgoing
                        || string.Equals(email.FolderRole, "sent", StringComparison.OrdinalIgnoreCase);
                    // Mail sent to the account's own address still shows as received.
                    if (looksSent && !IsSentToSelf(email)) return false;
                }

                // Account filter
                if (accountEmail != null)
                {
                    var accountLower = accountEmail.ToLowerInvariant();
                    if (email.AccountEmail?.ToLowerInvariant() != accountLower) return false;
                }

                // Starred filter
                if (shouldApplyInboxTypeFilter && isStarredView && !isSearchMode && !email.IsFlagged) return false;

                // Category filter — primary mechanism.
                // Categories: received, sent, important, mass, starred (flag), trash, spam, draft
                if (!isArchiveView && !isStarredView && shouldApplyInboxTypeFilter &&
                    selectedType.Length > 0 && selectedType != "mass" && !isSearchMode)
                {
                    // Standard types are matched by categorizing InboxType, while other types are
                    // treated as user labels.
                    if (context.IsStandardInboxType(selectedType))
                    {
                        // Standard mailbox: match InboxType tokens against the selected type.
                        // InboxType is a comma-separated list of folder tokens (e.g. "INBOX.Trash")
                        // and may contain both system-folder tokens and user label tokens.
                        // Match if ANY token categorizes to the selected type.
                        var rawInbox = email.InboxType ?? string.Empty;
                        var tokens = rawInbox.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Where(t => t.Length > 0)
                            .ToList();

                        bool matchesInboxType = false;
                        if (tokens.Count == 0)
                        {
                            // No explicit inbox type token — whole-string fallback.
                            var categorizedWhole = CategorizeInboxType(rawInbox).ToLowerInvariant();
                            // When InboxType gives no tokens, an empty category or "mass" also
                            // counts as a match, so emails with no InboxType are not hidden from
                            // standard views.
                            matchesInboxType = categorizedWhole == selectedType
                                || string.IsNullOrEmpty(categorizedWhole)
                                || categorizedWhole == "mass";
                        }
                        else
                        {
                            foreach (var token in tokens)
                            {
                                var categorized = CategorizeInboxType(token).ToLowerInvariant();
                                if (categorized == selectedType) { matchesInboxType = true; break; }
                            }
                            // Also try the whole string — categorization of the joined
                            // string may surface a match that single-token parsing missed.
                            if (!matchesInboxType)
                            {
                                // The joined string is tried as a second chance because
                                // CategorizeInboxType checks substrings in order and can
                                // categorize the whole list differently from its parts.
                                var categorizedWhole = CategorizeInboxType(rawInbox).ToLowerInvariant();
                                if (categorizedWhole == selectedType) matchesInboxType = true;
                            }
                        }

                        if (!matchesInboxType) return false;
                    }
                    else
                    {
                        // User label: match label directly with prefix support
                        if (!email.LabelList.Any(label =>
                        {
                            var lower = label.ToLowerInvariant();
                            return selectedTypeVariants.Any(variant =>
                                lower == variant ||
                                lower.StartsWith(variant + "/", StringComparison.Ordinal));
                        }))
                        {
                            // Fallback: an InboxType token must match one of the selected variants.
                            var targetFolders = (email.InboxType ?? string.Empty)
                                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Where(t => t.Length > 0 && !t.Equals("mass", StringComparison.OrdinalIgnoreCase))
                                .ToList();
                            if (targetFolders.Count > 0 &&
                                !targetFolders.Any(token => selectedTypeVariants.Contains(token.ToLowerInvariant())))
                                return false;
                        }
                    }
                }

                // Search filter
                if (tokens.Length > 0)
                {
                    // Unlike FilterInBackground, this path ignores SearchFields and never searches
                    // body text.
                    var sender = email.Sender?.ToLowerInvariant() ?? string.Empty;
                    var emailValue = email.Email?.ToLowerInvariant() ?? string.Empty;
                    var account = email.AccountEmail?.ToLowerInvariant() ?? string.Empty;
                    var recipients = email.ToRecipients?.ToLowerInvariant() ?? string.Empty;
                    var subject = email.Subject?.ToLowerInvariant() ?? string.Empty;

                    foreach (var token in tokens)
                    {
                        if (!sender.Contains(token) &&
                            !emailValue.Contains(token) &&
                            !account.Contains(token) &&
                            !subject.Contains(token) &&
                            !recipients.Contains(token))
                            return false;
                    }
                }

                return true;
            }

            return dtosList.Where(ApplyAllFilters).ToList();
        }

        /// <summary>
        /// Checks if an email was sent from and to the account's own mailbox.
        /// </summary>
        private static bool IsSentToSelf(EmailEntity email)
        {
            var accountLower = email.AccountEmail?.ToLowerInvariant().Trim();
            if (string.IsNullOrEmpty(accountLower)) return false;
            if ((email.Email?.ToLowerInvariant().Trim() ?? string.Empty) != accountLower) return false;

            var recipients = email.ToRecipients?.ToLowerInvariant();
            if (recipients == null) return false;
            return recipients.Contains(accountLower, StringComparison.Ordinal);
        }

        /// <summary>
        /// Normalizes inbox name to standard format.
        /// </summary>
        private static string NormalizedInbox(string? inbox)
        {
            var raw = inbox?.Trim();
            // A null, empty or whitespace name becomes "Mass", and "massmail" is folded into it
            // too; any other name keeps its original case.
            if (string.IsNullOrEmpty(raw)) return "Mass";

            var lower = raw.ToLowerInvariant();
            if (lower == "mass" || lower == "massmail")
                return "Mass";

            return raw;
        }

        /// <summary>
        /// Categorize an inbox type string into standard categories.
        /// </summary>
        internal static string CategorizeInboxType(string raw)
        {
            var lowercased = raw.ToLowerInvariant();
            // Order matters: first match wins
            if (lowercased.Contains("sent")) return "Sent";
            if (lowercased.Contains("draft")) return "Draft";
            if (lowercased.Contains("trash")) return "Trash";
            if (lowercased.Contains("spam")) return "Spam";
            if (lowercased.Contains("important")) return "Important";
            if (lowercased.Contains("all mail")) return "All Mail";
            // "inbox" and any other folder are treated as Received.
            return "Received";
        }

        // MARK: - Segregation predicates

        private static bool IsSentArchiveEmail(EmailEntity email, string archiveBaseType)
        {
            var lowered = archiveBaseType.Trim().ToLowerInvariant();
            if (lowered.StartsWith("sent", StringComparison.Ordinal) || lowered.Contains("/sent"))
                return true;
            var account = (email.AccountEmail ?? string.Empty).Trim();
            return IsOutgoingEmail(email, account);
        }

        private static bool IsOutgoingEmail(EmailEntity email, string myAccount)
        {
            var account = (myAccount ?? string.Empty).Trim();
            if (account.Length == 0)
                account = email.AccountEmail ?? string.Empty;
            // The address falls back to Sender when Email is null; matching the account counts as
            // outgoing.
            var from = email.Email ?? email.Sender ?? string.Empty;

            if (account.Length > 0 && from.Length > 0 &&
                string.Equals(account, from, StringComparison.OrdinalIgnoreCase))
                return true;
            if (email.IsOutgoing) return true;
            if (email.FolderRole?.Contains("sent", StringComparison.OrdinalIgnoreCase) == true) return true;
            if (email.InboxType?.Contains("sent", StringComparison.OrdinalIgnoreCase) == true) return true;
            if (email.InboxType?.Contains("\\Sent", StringComparison.Ordinal) == true) return true;
            // Drafts are grouped with outgoing mail for sent/received separation.
            if (email.FolderRole?.Contains("draft", StringComparison.OrdinalIgnoreCase) == true) return true;
            if (email.InboxType?.Contains("draft", StringComparison.OrdinalIgnoreCase) == true) return true;
            if (email.InboxType?.Contains("\\Draft", StringComparison.Ordinal) == true) return true;
            return false;
        }
    }
}
