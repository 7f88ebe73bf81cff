/*
 * Defines the stored shape of a stream's membership and the service that reads, merges and seeds
 * member ids for a root email. Every id passes through StreamId.Normalize, which trims it, before
 * it is compared or stored. Merging goes through the extension methods. LoadFile wraps the store's
 * plain id list in Member records, and SaveFile writes back only the ids, so the store keeps
 * neither origin nor creation time. The service copies the StreamV1 flag at construction; while it
 * is off, most operations return empty, null or nothing without touching the store or database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>Stream membership schema (v1).</summary>
    public sealed class StreamMembershipFile
    {
        [JsonPropertyName("rootID")]
        public string RootId { get; }

        [JsonPropertyName("members")]
        public IReadOnlyList<Member> Members { get; }

        [JsonConstructor]
        public StreamMembershipFile(string rootId, IReadOnlyList<Member> members)
        {
            // Normalize calls Trim on its argument, so null is replaced by empty first;
            // deserialized and hand-built files both end up with a trimmed root.
            RootId = StreamId.Normalize(rootId ?? string.Empty);
            // A missing member list becomes an empty array, so callers can enumerate Members
            // without a null check.
            Members = members ?? Array.Empty<Member>();
        }

        public enum MemberOrigin
        {
            Root,
            StreamSeed,
            Reply,
            Share,
            Manual,
        }

        public sealed class Member
        {
            [JsonPropertyName("id")]
            public string Id { get; }

            [JsonPropertyName("origin")]
            public MemberOrigin Origin { get; }

            [JsonPropertyName("createdAt")]
            public DateTime CreatedAt { get; }

            [JsonConstructor]
            public Member(string id, MemberOrigin origin, DateTime createdAt)
            {
                // Trimmed here too, so ids read from JSON compare equal to ids normalized
                // elsewhere.
                Id = StreamId.Normalize(id ?? string.Empty);
                Origin = origin;
                CreatedAt = createdAt;
            }
        }

        /// <summary>
        /// Writes enum values as camelCase names such as "streamSeed", and still accepts numbers
        /// when reading.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        };
    }

    public static class StreamMembershipStoreExtensions
    {
        public static StreamMembershipFile? LoadFile(this IStreamMembershipStore store, string rootId)
        {
            var ids = store.Load(rootId);
            if (ids is null) return null;

            var normalized = StreamId.Normalize(rootId);
            // The store holds no timestamps, so every loaded member gets DateTime.MinValue and the
            // StreamSeed origin, whatever it was saved with.
            var now = DateTime.MinValue;
            var members = ids.Select(id => new StreamMembershipFile.Member(
                    id,
                    StreamMembershipFile.MemberOrigin.StreamSeed,
                    now))
                .ToList();

            return new StreamMembershipFile(normalized, members);
        }

        /// <summary>
        /// The rootId argument, not file.RootId, chooses the key the ids are saved under.
        /// </summary>
        public static void SaveFile(this IStreamMembershipStore store, StreamMembershipFile file, string rootId)
        {
            store.Save(rootId, file.Members.Select(m => m.Id).ToList());
        }
    }

    public sealed class StreamService : IStreamService
    {
        private readonly IStreamMembershipStore _store;
        private readonly IRelatedEmailService? _related;
        private readonly IInfoProviding _infoProvider;
        private readonly Func<Data.EmailDbContext> _contextFactory;
        private readonly bool _isStreamEnabled;

        public StreamService(
            IStreamMembershipStore membershipStore,
            IInfoProviding infoProvider,
            Func<Data.EmailDbContext> contextFactory,
            IRelatedEmailService? related = null)
        {
            _store = membershipStore;
            _related = related;
            _infoProvider = infoProvider;
            _contextFactory = contextFactory;
            _isStreamEnabled = FeatureFlags.StreamV1;
        }

        public IReadOnlyList<string>? LoadMembers(string rootId)
        {
            var normalized = StreamId.Normalize(rootId);
            var ids = _store.Load(normalized);
            if (ids is null) return null;
            return ids.Select(StreamId.Normalize).ToList();
        }

        public void SaveMembers(IReadOnlyList<string> members, string rootId)
            => MergeMembers(members, rootId, StreamMembershipFile.MemberOrigin.Manual);

        /// <summary>
        /// Appends ids not already present, in incoming order, and writes the whole list back.
        /// Example: stored ["a"] and ids [" a", "b", "b", " "] trim to ["a", "b", "b", ""]; the
        /// blank is dropped, "a" and the second "b" are skipped by the set, and ["a", "b"] is
        /// saved.
        /// </summary>
        public void MergeMembers(IEnumerable<string> ids, string rootId, StreamMembershipFile.MemberOrigin origin)
        {
            var normalizedRoot = StreamId.Normalize(rootId);
            if (!_isStreamEnabled) return;

            var incoming = ids
                .Select(StreamId.Normalize)
                .Where(id => id.Length > 0)
                .ToList();
            // Nothing usable to add, so the store is not written and no entry is created for the
            // root.
            if (incoming.Count == 0) return;

            var file = _store.LoadFile(normalizedRoot)
                ?? new StreamMembershipFile(normalizedRoot, Array.Empty<StreamMembershipFile.Member>());

            var existing = new HashSet<string>(
                file.Members.Select(m => StreamId.Normalize(m.Id)),
                StringComparer.Ordinal);
            var merged = new List<StreamMembershipFile.Member>(file.Members);
            var now = DateTime.UtcNow;
            foreach (var id in incoming)
            {
                if (!existing.Add(id)) continue;
                merged.Add(new StreamMembershipFile.Member(id, origin, now));
            }

            file = new StreamMembershipFile(normalizedRoot, merged);
            _store.SaveFile(file, normalizedRoot);
        }

        /// <summary>
        /// Returns an empty list when streams are off or no related-email service was given;
        /// otherwise asks that service for starting ids, using a fresh database context that is
        /// disposed after the call.
        /// </summary>
        public async Task<IReadOnlyList<string>> SeedMembersAsync(string rootId)
        {
            var normalized = StreamId.Normalize(rootId);
            if (!_isStreamEnabled) return Array.Empty<string>();
            if (_related is null) return Array.Empty<string>();

            using var ctx = _contextFactory();
            var ids = await _related.InitialMemberIdsAsync(normalized, ctx).ConfigureAwait(false);
            return ids.Select(StreamId.Normalize).ToList();
        }

        public EmailInfo? Info(string rootId)
        {
            var normalized = StreamId.Normalize(rootId);
            if (!_isStreamEnabled) return null;

            using var ctx = _contextFactory();
            // A missing context gives null; a null result from the provider is logged with the
            // root id and passed through.
            if (ctx is null) return null;

            var info = _infoProvider.Info(normalized, ctx);
            if (info is null)
                Serilog.Log.Information("[stream] info returned nil root_id={RootId}", normalized);
            return info;
        }

        public IReadOnlyList<string> Add(string memberId, string rootId)
        {
            MergeMembers(new[] { memberId }, rootId, StreamMembershipFile.MemberOrigin.Manual);
            // Returns the store's list after the merge, not the merged file, and an empty list if
            // the store has nothing for the root.
            return _store.Load(StreamId.Normalize(rootId)) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Sets IsRead on the first email with a matching id and saves only when the change tracker
        /// reports a change; any exception, including one from the factory or SaveChanges, is
        /// swallowed.
        /// </summary>
        public void MarkRead(string emailId)
        {
            try
            {
                using var ctx = _contextFactory();
                if (ctx is null) return;
                var email = ctx.Emails.FirstOrDefault(e => e.Id == emailId);
                if (email is null) return;
                email.IsRead = true;
                if (ctx.ChangeTracker.HasChanges()) ctx.SaveChanges();
            }
            catch
            {
                // Non-fatal.
            }
        }

        public async Task<IReadOnlyList<string>> EnsureSeededMembersAsync(string rootId, string accountEmail)
        {
            if (!_isStreamEnabled) return Array.Empty<string>();

            IReadOnlyList<string>? existing = null;
            // A failing load is treated like a missing one, which leads on to reseeding.
            try { existing = await LoadMembersAsync(rootId).ConfigureAwait(false); }
            catch { }

            // Only reseed when the store holds no more than the root.
            if (existing is not null && existing.Count > 1) return existing;

            var seeded = await SeedMembersAsync(rootId).ConfigureAwait(false);
            // A seed holding only the root, or nothing, is not saved.
            if (seeded.Count <= 1) return Array.Empty<string>(); // only root — nothing to stream yet

            var normalized = StreamId.Normalize(rootId);
            var normalizedMembers = seeded.Select(StreamId.Normalize).ToList();
            // SaveMembers merges with Manual origin rather than replacing, so an id already stored
            // is kept; the seeded list, not the stored one, is returned.
            SaveMembers(normalizedMembers, normalized);
            return seeded;
        }

        public IReadOnlySet<string> AllMemberIds()
        {
            if (!_isStreamEnabled) return new HashSet<string>();
            // Copies the store's ids into an ordinal set; a failing store yields an empty set.
            try { return new HashSet<string>(_store.AllMemberIds(), StringComparer.Ordinal); }
            catch { return new HashSet<string>(); }
        }

        public async Task<IReadOnlyList<string>?> LoadMembersAsync(string rootId)
        {
            if (!_isStreamEnabled) return null;
            var normalized = StreamId.Normalize(rootId);
            var ids = await _store.LoadAsync(normalized).ConfigureAwait(false);
            // Null from the store stays null, which EnsureSeededMembersAsync reads as not yet
            // seeded.
            return ids?.Select(StreamId.Normalize).ToList();
        }

        public async Task SaveMembersAsync(IReadOnlyList<string> members, string rootId)
        {
            if (!_isStreamEnabled) return;
            var normalized = StreamId.Normalize(rootId);
            var normalizedMembers = members.Select(StreamId.Normalize).ToList();
            // Writes the list straight through SaveAsync instead of merging it with what is
            // stored.
            await _store.SaveAsync(normalized, normalizedMembers).ConfigureAwait(false);
        }
    }
}
