using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic
{
    using Insights = Lanrera.Windows.Insights;

    /// <summary>
    /// 예약 발송된 메시지 한 건의 상태를 담는 클래스.
    ///
    /// [역할]
    /// - 사용자가 예약한 메시지(본문, 예약 시각)를 하나의 데이터 단위로 묶어 관리한다.
    /// - UI(작성 창/예약 목록 창)와 ScheduledMessageManager 사이를 오갈 때 전달되는 핵심 데이터 구조.
    ///
    /// [주요 속성]
    /// - Id             : 메시지를 식별하는 고유 ID (예약 목록에서 같은 항목인지 판별할 때 사용)
    /// - Content        : 사용자가 작성한 본문 텍스트
    /// - ReservationTime: 예약 발송 희망 시각 (UTC가 아니면 로컬 시각으로 간주한다)
    /// </summary>
    public sealed class ScheduledMessage
    {
        /// <summary>
        /// Schedule and Cancel match on Id, so a copy with the same Id replaces or removes the
        /// stored entry.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Content { get; set; } = string.Empty;
        public DateTime ReservationTime { get; set; }

        public ScheduledMessage()
        {
        }

        public ScheduledMessage(string content, DateTime reservationTime, Guid? id = null)
        {
            Id = id ?? Guid.NewGuid();
            Content = content;
            ReservationTime = reservationTime;
        }
    }

    /// <summary>
    /// 예약 발송 메시지들을 전담 관리하는 매니저 클래스.
    ///
    /// [역할]
    /// - 사용자가 예약한 메시지 목록(pending)을 보관하고 관리한다
    /// - 주기적인 타이머(Timer)를 돌려 예약 시각이 된 메시지를 찾아낸다
    /// - 해당 메시지가 되면 MessageDue 이벤트를 발생시켜 구독자가 처리하게 한다
    /// - 예약 목록을 JSON 파일로 저장해 앱 재시작 후에도 복원한다
    ///
    /// [이벤트 흐름]
    /// 타이머 1초 마다 틱 → 예약 시각 된 메시지 있는지 확인
    /// → 있으면 목록에서 빼고 MessageDue 발생
    /// </summary>
    public sealed class ScheduledMessageManager : IDisposable
    {
        /// <summary>
        /// Process-wide instance bound to the per-account store and to account switches.
        /// </summary>
        public static ScheduledMessageManager Shared { get; } = new ScheduledMessageManager();
        public static string NotificationTitle => Insights.InsightLocalizer.L("app.scheduledMessage.title");

        // storePath가 없으면 계정별 앱 데이터 경로를 쓰고 계정 전환을 구독한다.
        public ScheduledMessageManager(string? storePath = null)
        {
            if (storePath is null)
            {
                _rootDir = AppDataFolder.Root;
                _storePath = AccountDataFolder.PathUnder(_rootDir, StoreFileName);
                // Only the default path follows account switches; an explicit path stays fixed.
                AccountDataFolder.Subscribe(this, self => self.ReloadForAccount());
            }
            else
            {
                _storePath = storePath;
            }
            _file = NewFile();
            // Restore runs before the timer starts, so reservations already past on disk fire on
            // the first tick.
            Restore();
            _ = Task.Run(() => RunTimerLoopAsync(_cts.Token));
        }

        /// <summary>
        /// The paths argument is ignored; this always uses the per-account default store.
        /// </summary>
        public ScheduledMessageManager(AppPaths paths) : this((string?)null)
        {
        }

        // JSON 저장 경로(+ 계정 전환 시 재바인딩 근거용으로 디렉터리를 보관한다).
        private string _storePath;
        /// <summary>
        /// Null when an explicit path is given; ReloadForAccount is only subscribed in the other
        /// case, so it is never used null.
        /// </summary>
        private readonly string _rootDir = null!;
        private const string StoreFileName = "scheduled-messages.json";
        private readonly object _gate = new();
        private readonly List<ScheduledMessage> _pending = new();
        private readonly CancellationTokenSource _cts = new();
        private GuardedJsonFile<List<ScheduledMessage>> _file;

        /// <summary>
        /// 예약 시각이 되면 발생하는 이벤트.
        ///
        /// [발생 조건]
        /// - 타이머가 돌다가 ReservationTime &lt;= 현재 UTC 시각인 메시지를 찾아냈을 때
        ///
        /// [전달 인자]
        /// - ScheduledMessage: 예약 시각이 된 메시지 객체 (Content 본문, Id 등 포함)
        /// </summary>
        public event Action<ScheduledMessage>? MessageDue;

        // 새 예약을 pending에 추가한다(중복 Id는 기존 항목을 교체한다).
        public void Schedule(ScheduledMessage message)
        {
            lock (_gate)
            {
                // Removing by Id first keeps at most one entry per Id.
                _pending.RemoveAll(m => m.Id == message.Id);
                _pending.Add(message);
                PersistLocked();
            }
        }

        // 예약을 취소한다.
        public void Cancel(ScheduledMessage message)
        {
            lock (_gate)
            {
                _pending.RemoveAll(m => m.Id == message.Id);
                PersistLocked();
            }
        }

        // [스코프] 계정이 바뀌면 저장 위치를 옮기고 그 계정 디렉터리의 예약을 읽는다.
        private void ReloadForAccount()
        {
            lock (_gate)
            {
                // Pending is cleared under the lock before the new file is read, so no tick can
                // fire the old account's reservations into the new one.
                _pending.Clear();
                _storePath = AccountDataFolder.PathUnder(_rootDir, StoreFileName);
                _file = NewFile();
            }
            Restore();
        }

        /// <summary>
        /// 현재 예약 대기 중인 메시지 목록(예약 시각 순).
        ///
        /// [용도]
        /// - 예약 목록 창에서 바인딩해 표시할 때 사용
        /// - 외부에서 직접 내부 리스트를 조작하지 못하도록 복사본 제공
        /// </summary>
        public IReadOnlyList<ScheduledMessage> Pending
        {
            // Returns a sorted copy taken under the lock, so callers cannot change the internal
            // list.
            get { lock (_gate) return _pending.OrderBy(m => m.ReservationTime).ToList(); }
        }

        // 주기적 타이머 루프. 1초마다 깨어나 예약 시각이 된 메시지를 찾아 MessageDue를 올린다.
        private async Task RunTimerLoopAsync(CancellationToken ct)
        {
            using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    FireDueMessages();
                }
            }
            catch (OperationCanceledException)
            {
                // 종료 신호: 정상 종료
            }
        }

        // 현재 시각(UTC)이 지난 예약을 찾아 MessageDue를 발생시킨다.
        private void FireDueMessages()
        {
            List<ScheduledMessage> due;
            lock (_gate)
            {
                DateTime now = DateTime.UtcNow;
                // A reservation with Local or Unspecified kind is read as local time; for example,
                // 09:00 local at UTC+9 is due at 00:00 UTC.
                due = _pending.Where(m => ToUtc(m.ReservationTime) <= now).ToList();
                if (due.Count == 0)
                {
                    return;
                }
                // Due entries are removed and saved before any event is raised, so each one fires
                // at most once even if a handler throws or the app stops.
                foreach (ScheduledMessage m in due)
                {
                    _pending.Remove(m);
                }
                PersistLocked();
            }
            // 구독자 호출을 가드한다: 한 구독자 예외가 타이머 태스크를 죽여 그 뒤 모든 예약 알림이 중단되지 않게 한다.
            foreach (ScheduledMessage scheduled in due)
            {
                try
                {
                    MessageDue?.Invoke(scheduled);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "[ScheduledMessage] 만기 알림 구독자 예외 — 이 예약의 알림이 누락됐을 수 있다 id={Id} due={N}", scheduled.Id, due.Count);
                }
            }
        }

        private static DateTime ToUtc(DateTime dt)
        {
            return dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
        }

        // 현재 저장 경로를 가리키는 예약 목록 파일을 만든다.
        private GuardedJsonFile<List<ScheduledMessage>> NewFile() => new(() => _storePath, "[ScheduledMessage]",
            lossNote: " — 예약 목록을 못 읽었다(읽기 전까지 지난 예약은 울리지 않는다)");

        // 저장 파일에서 예약 목록을 복원한다(계정 전환 시 "현재 파일"로 재호출된다).
        private void Restore()
        {
            List<ScheduledMessage>? list = _file.Load();
            // When the file cannot be read, the in-memory list is left as it is.
            if (list is null)
            {
                return;
            }
            lock (_gate)
            {
                _pending.Clear();
                _pending.AddRange(list);
            }
        }

        private void MergeRecoveredLocked(List<ScheduledMessage> disk)
        {
            foreach (ScheduledMessage m in disk)
            {
                if (_pending.All(p => p.Id != m.Id))
                {
                    _pending.Add(m);
                }
            }
        }

        // 디렉터리를 만들고 목록을 저장한다(디스크의 항목 중 메모리에 없는 것은 병합한다). 실패는 경고로만 남긴다.
        private void PersistLocked()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
                // Saving merges entries that are on disk but not in memory, so a reservation
                // missing from memory is not lost; a cancelled one still on disk may come back.
                _file.Save(() => _pending, MergeRecoveredLocked);
            }
            catch (Exception ex)
            {
                // A failed save is only logged; memory stays correct and the next change writes
                // again.
                Serilog.Log.Warning(ex, "[ScheduledMessage] 예약 목록 저장 실패 — 다음 변경 때 재시도 pending={N}", _pending.Count);
            }
        }

        public void Dispose()
        {
            // Stops the timer loop; subscriptions to account switches are not undone here.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
