/*
 * Maps the app's mail, body, attachment, AI-data, queue, calendar, insight, read-tracking and
 * network-contact tables for EF Core. It configures UTC date reads, indexes, cascading deletes and
 * a SQL-callable text fold that an interceptor registers on each opened SQLite connection. A
 * context built with an event bus also routes its saves through the persistence teardown gate and
 * reports email changes. Its SavingChanges handler sorts the tracked email, body and AI-data
 * entries into a buffer, and its SavedChanges handler sends that buffer to the bus for the
 * context's account once the write succeeds. The design-time constructor sets up neither the gate
 * nor the reporting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanrera.Windows.Core;
using Lanrera.Windows.AppStatus;
using Serilog;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Models.NetworkCanvas;

namespace Lanrera.Windows.Data
{
    public class EmailDbContext : DbContext
    {
        /// <summary>DB 성격이 드러나는 기본 테이블 DbSet (확장 리스트 2-20).</summary>
        public DbSet<EmailEntity> Emails => Set<EmailEntity>();
        public DbSet<EmailBodyEntity> EmailBodies => Set<EmailBodyEntity>();
        public DbSet<EmailAttachmentEntity> EmailAttachments => Set<EmailAttachmentEntity>();
        public DbSet<EmailAIDataEntity> EmailAIData => Set<EmailAIDataEntity>();
        public DbSet<MessageQueueEntity> MessageQueue => Set<MessageQueueEntity>();
        public DbSet<CalendarEventEntity> CalendarEvents => Set<CalendarEventEntity>();
        public DbSet<InsightDocument> InsightDocuments => Set<InsightDocument>();
        public DbSet<InsightSection> InsightSections => Set<InsightSection>();
        public DbSet<InsightEventCounter> InsightEventCounters => Set<InsightEventCounter>();
        public DbSet<ReadTrackingEvent> ReadTrackingEvents => Set<ReadTrackingEvent>();
        public DbSet<NetworkContactEntity> NetworkContacts => Set<NetworkContactEntity>();
        public DbSet<NetworkContactAliasEntity> NetworkContactAliases => Set<NetworkContactAliasEntity>();
        public DbSet<NetworkContactTagEntity> NetworkContactTags => Set<NetworkContactTagEntity>();
        public DbSet<NetworkContactMetricEntity> NetworkContactMetrics => Set<NetworkContactMetricEntity>();
        public DbSet<NetworkInteractionEntity> NetworkInteractions => Set<NetworkInteractionEntity>();
        public DbSet<NetworkOrganizationEntity> NetworkOrganizations => Set<NetworkOrganizationEntity>();
        public DbSet<NetworkOrganizationMembershipEntity> NetworkOrganizationMemberships => Set<NetworkOrganizationMembershipEntity>();
        public DbSet<NetworkLayoutSnapshotEntity> NetworkLayoutSnapshots => Set<NetworkLayoutSnapshotEntity>();
        public DbSet<NetworkProcessingCheckpointEntity> NetworkProcessingCheckpoints => Set<NetworkProcessingCheckpointEntity>();
        public DbSet<NetworkWorkspaceEntity> NetworkWorkspaces => Set<NetworkWorkspaceEntity>();

        /// <summary>Date/Timestamp는 항상 UTC — SQLite DateTime(kind 미지정 시 Unspecified) 명시 보정 (확장 리스트 2-2).</summary>
        private static readonly ValueConverter<DateTime, DateTime> UtcKindConverter =
            new(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

        // EF → EventBus 메일 업데이트 신호.
        // null 버스(옵션만 받는 생성자)면 신호 훅 비활성 — 디자인 타임 생성 호환.
        private readonly EventBus? _bus;
        /// <summary>
        /// Account identity passed to the bus with each batch of changes; the design-time marker is
        /// never reported because that context has no bus.
        /// </summary>
        private readonly string _accountEmail;
        /// <summary>
        /// Change signals collected while a save is being prepared; a failed save raises no
        /// SavedChanges, so its leftovers stay here until the next SavingChanges clears them
        /// instead of being sent.
        /// </summary>
        private readonly List<(EmailChangeKind Kind, string EmailId)> _pendingChanges = [];

        /// <summary>EF 디자인타임(마이그레이션 도구) 전용: 설정된 옵션만 받는 생성자.</summary>
        public EmailDbContext(DbContextOptions<EmailDbContext> options)
            : base(options)
        {
            // 디자인 타임 생성(마이그레이션 도구) 전용 — 신호 버스 없이 생성되므로 식별 마크만 둔다.
            _accountEmail = "design-time";
        }

        /// <summary>
        /// Subscribing to both events is what turns on change reporting, and the non-null bus also
        /// sends both SaveChanges overrides through the teardown gate.
        /// </summary>
        public EmailDbContext(DbContextOptions<EmailDbContext> options, EventBus bus, string accountEmail)
            : base(options)
        {
            _bus = bus;
            _accountEmail = accountEmail;
            // 저장 직전에 변경을 버퍼하고, 저장이 성공한 직후 신호를 발신한다.
            SavingChanges += OnSavingChanges;
            SavedChanges += OnSavedChanges;
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            // 저장소 파기 구간이면 저장을 NoOp(0 반환)로 차단 — 닫히는 context에 변경 증발 방지.
            // 버스 없이 생성된 컨텍스트는 게이트를 거치지 않는다.
            if (_bus is not null)
            {
                // When the gate refuses, the base save is never called: nothing is written, no
                // save events fire, the tracked changes stay pending and the caller sees 0 rows.
                if (!PersistenceTeardownGate.TryBeginSave(GateStore.Email)) return Task.FromResult(0);
                // The await happens inside the helper so that EndSave runs after the save has
                // actually finished, not when the task is handed back.
                return SaveThenEndAsync(acceptAllChangesOnSuccess, cancellationToken);
            }
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        private async Task<int> SaveThenEndAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, exception or cancellation, so each accepted TryBeginSave here
                // is matched by one EndSave.
                PersistenceTeardownGate.EndSave();
            }
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            if (_bus is not null)
            {
                if (!PersistenceTeardownGate.TryBeginSave(GateStore.Email)) return 0;
                try
                {
                    return base.SaveChanges(acceptAllChangesOnSuccess);
                }
                finally
                {
                    PersistenceTeardownGate.EndSave();
                }
            }
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            // The shared interceptor registers the fold function each time a SQLite connection
            // opens, pooled ones included, so translated SQL can call lanrera_fold on any
            // connection.
            optionsBuilder.AddInterceptors(MailTextFold.Interceptor.Instance);
        }

        protected override void OnModelCreating(ModelBuilder b)
        {
            // The DbFunction mapping below lets LINQ calls to MailTextFold.Fold(string) be
            // translated into calls to lanrera_fold in the generated SQL.
            base.OnModelCreating(b);
            // fold(lower+NFD+결합 부호 제거)를 SQL 함수로 노출해 EF가 SQL로 번역하게 한다.
            b.HasDbFunction(typeof(MailTextFold).GetMethod(nameof(MailTextFold.Fold), [typeof(string)])!)
                .HasName(MailTextFold.SqlName);
            b.Entity<EmailEntity>(e =>
            {
                // Writes store the DateTime unchanged and reads only relabel its Kind as Utc
                // without shifting ticks, so values must already be UTC when saved; a local 09:00
                // would read back as 09:00 UTC.
                e.Property(x => x.Timestamp).HasConversion(UtcKindConverter);
                e.Property(x => x.LastViewedAt).HasConversion(UtcKindConverter);
                e.HasIndex(x => x.AccountEmail);
                // The composite indexes lead with AccountEmail, so queries filtering by account
                // and then by folder role or Uid can use them.
                e.HasIndex(x => new { x.AccountEmail, x.FolderRole });
                e.HasIndex(x => new { x.AccountEmail, x.Uid });
                e.HasIndex(x => x.ThreadID);
                e.HasIndex(x => x.Timestamp);
                e.HasIndex(x => x.RfcMessageID);
                e.HasIndex(x => x.DedupeKey);
                // 본문은 1:1 별도 테이블로 분리 — 외래키 Body.Id == Email.Id, 메일 삭제 시 본문도 CASCADE 삭제.
                e.HasOne(x => x.Body).WithOne(b => b.Email).HasForeignKey<EmailBodyEntity>(b => b.Id)
                    .OnDelete(DeleteBehavior.Cascade);
                // Deleting an email row also deletes its AI data entries and its body, and through
                // the body its attachments.
                e.HasMany(x => x.AiDataEntries).WithOne(ai => ai.Email).HasForeignKey(ai => ai.EmailId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
            b.Entity<EmailBodyEntity>(e =>
            {
                // 본문 자식(첨부)은 부모 본문 단위로 명시 CASCADE.
                e.HasMany(x => x.Attachments).WithOne(a => a.Body).HasForeignKey(a => a.BodyId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
            b.Entity<NetworkContactEntity>(e =>
            {
                // At most one contact per primary email within an account; adding a duplicate pair
                // makes the save fail with a constraint error.
                e.HasIndex(x => new { x.AccountEmail, x.PrimaryEmail }).IsUnique();
                e.HasMany(x => x.Aliases).WithOne(a => a.Contact).HasForeignKey(a => a.ContactId)
                    .OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.Tags).WithOne(a => a.Contact).HasForeignKey(a => a.ContactId)
                    .OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.Metrics).WithOne(a => a.Contact).HasForeignKey(a => a.ContactId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
            b.Entity<InsightDocument>(e =>
            {
                // Deleting an insight document removes its sections with it.
                e.HasMany(x => x.Sections).WithOne(s => s.Document).HasForeignKey(s => s.DocumentId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }

        /// <summary>
        /// Runs just before the write, while entry states still read Added, Modified or Deleted;
        /// once the save is accepted those states are reset, so classification has to happen here.
        /// </summary>
        private void OnSavingChanges(object? sender, SavingChangesEventArgs e)
        {
            if (_bus is null) return;
            // Clearing first drops anything left over from an earlier save that failed before
            // SavedChanges.
            _pendingChanges.Clear();

            var entries = ChangeTracker.Entries()
                .Where(en => en.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .ToList();
            // 추가/수정된 본문(EmailBodyEntity)의 Email id를 모아 둔다.
            var changedBodyIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var en in entries)
            {
                // A body counts only when it is Added or Modified and has a non-empty id; a
                // deleted body does not mark its email here.
                if (en.Entity is EmailBodyEntity body && !string.IsNullOrEmpty(body.Id)
                    && en.State is EntityState.Added or EntityState.Modified)
                {
                    changedBodyIds.Add(body.Id!);
                }
            }

            foreach (var entry in entries)
            {
                var kind = MapKind(entry);
                if (kind is null) continue;
                var id = TryGetEmailId(entry);
                // Entities other than email, body and AI data, and rows whose email id is null,
                // produce no signal.
                if (id is null) continue;
                // 헤더 변경이 제목뿐이고 같은 메일의 본문도 바뀌었으면 BodyUpdated로 보고한다.
                if (kind == EmailChangeKind.HeaderUpdated && changedBodyIds.Contains(id) && OnlyFieldsModified(entry, SnippetOnlyFields))
                {
                    kind = EmailChangeKind.BodyUpdated;
                }
                // Entries are not merged. Adding an email together with its body yields both
                // (HeaderInserted, id) and (BodyInserted, id).
                _pendingChanges.Add((kind.Value, id));
            }
        }

        /// <summary>
        /// Raised only after the write succeeded, so subscribers never hear about changes that
        /// failed to save.
        /// </summary>
        private void OnSavedChanges(object? sender, SavedChangesEventArgs e)
        {
            if (_bus is null) return;
            if (_pendingChanges.Count == 0) return;
            // 로그아웃 구간의 변경 신호는 발신하지 않고 버린다.
            if (AppErrorSender.IsLoggingOut)
            {
                // The signals are discarded rather than kept, so a later save does not send
                // changes made during logout either.
                _pendingChanges.Clear();
                return;
            }
            // 커밋 성공 후 버퍼된 변경을 순서대로 일괄 발신.
            var snapshot = _pendingChanges.ToArray();
            _pendingChanges.Clear();
            // The bus receives an array copy in buffer order, so clearing or refilling the list on
            // a later save cannot alter the batch it was given.
            _bus.ReportEmailChanges(_accountEmail, snapshot);
        }

        /// <summary>엔티티(Email/EmailBody/EmailAIData)가 속한 Email 행 id.</summary>
        private static string? TryGetEmailId(EntityEntry entry) => entry.Entity switch
        {
            EmailEntity email => email.Id,
            EmailBodyEntity body => body.Id,
            EmailAIDataEntity ai => ai.EmailId,
            _ => null
        };

        /// <summary>
        /// A deleted email maps to Deleted and an added one to HeaderInserted. A modified email
        /// maps to AiDataUpdated when only AiSummary, Action or Status changed, and to
        /// HeaderUpdated otherwise. A body maps to BodyInserted when added and to BodyUpdated when
        /// Modified or Deleted, and any AI-data entry maps to AiDataUpdated whatever its state.
        /// </summary>
        private static EmailChangeKind? MapKind(EntityEntry entry)
        {
            var creating = entry.State == EntityState.Added;
            var deleting = entry.State == EntityState.Deleted;
            return entry.Entity switch
            {
                EmailEntity => deleting ? EmailChangeKind.Deleted
                    : creating ? EmailChangeKind.HeaderInserted
                    : OnlyAiFieldsModified(entry) ? EmailChangeKind.AiDataUpdated
                    : EmailChangeKind.HeaderUpdated,
                EmailBodyEntity => creating ? EmailChangeKind.BodyInserted : EmailChangeKind.BodyUpdated,
                EmailAIDataEntity => EmailChangeKind.AiDataUpdated,
                _ => null
            };
        }

        private static bool OnlyAiFieldsModified(EntityEntry entry)
        {
            return OnlyFieldsModified(entry, AiOnlyFields);
        }

        /// <summary>수정된 속성이 모두 fields 집합에 속하는지(수정된 속성이 없으면 false).</summary>
        private static bool OnlyFieldsModified(EntityEntry entry, HashSet<string> fields)
        {
            var any = false;
            foreach (var prop in entry.Properties)
            {
                if (!prop.IsModified) continue;
                // The scan stops at the first modified property outside the set: with Status and
                // Subject both modified and the AI set, Subject makes it return false, while a
                // Status-only change returns true.
                if (!fields.Contains(prop.Metadata.Name)) return false;
                any = true;
            }
            // An entry with no modified properties returns false, so such a modified email falls
            // through to HeaderUpdated.
            return any;
        }

        /// <summary>
        /// Property names are compared ordinally; an email update that touches only these names is
        /// reported as AI data.
        /// </summary>
        private static readonly HashSet<string> AiOnlyFields = new(StringComparer.Ordinal)
        {
            nameof(EmailEntity.AiSummary),
            nameof(EmailEntity.Action),
            nameof(EmailEntity.Status)
        };

        /// <summary>
        /// Subject is the only name here, so a header edit becomes BodyUpdated only when Subject is
        /// its sole change.
        /// </summary>
        private static readonly HashSet<string> SnippetOnlyFields = new(StringComparer.Ordinal)
        {
            nameof(EmailEntity.Subject)
        };
    }
}
