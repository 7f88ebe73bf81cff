namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// 본문 WebView 오버레이의 콘텐츠 높이를 정하는 순수 상태 기계(UI 없음 — 단위 테스트 대상).
///
///   - BeginLoad(rk)는 높이를 건드리지 않는다 — 현재 placeholder를 유지하고 잠금만 푼다.
///   - Offer는 현재 runKey의 유한한 양수 높이만 받고, 직전 채택값과 MinDelta 이하로 다른 값은 무시한다.
///   - 채택된 값이 LockMinHeight 이상이고 placeholder 구간(PlaceholderLow~PlaceholderHigh) 밖이면 잠근다.
///   - 잠긴 뒤에는 직전 채택값보다 UnlockDelta를 넘게 커진 값만 다시 채택한다.
///   - 메일 키별 최종 높이는 LRU 캐시(CacheCapacity)에 보관한다.
/// </summary>
public sealed class ReadingPaneBodyHeight
{
    /// <summary>
    /// Heights at or above this cap are rejected outright.
    /// </summary>
    public const double MaxHeight = 200_000;   // 너무 큰 값은 차단
    public const double LockMinHeight = 120;
    /// <summary>placeholder로 보는 높이 구간의 하한 — 이 구간의 값은 채택하되 잠그지 않는다</summary>
    public const double PlaceholderLow = 395;
    /// <summary>placeholder로 보는 높이 구간의 상한</summary>
    public const double PlaceholderHigh = 405;
    public const double UnlockDelta = 200;
    /// <summary>이 이하의 높이 변화는 무시한다</summary>
    public const double MinDelta = 8;
    public const int CacheCapacity = 512;

    /// <summary>
    /// The lock is tied to one runKey, so a stale lock never blocks a newer load.
    /// </summary>
    private int? _lockedRk;
    /// <summary>
    /// Until a height is accepted this stays -1, and Offer compares against ContentHeight instead.
    /// </summary>
    private double _lastApplied = -1;
    /// <param name="initialContentHeight">임시 placeholder 높이.</param>
    public ReadingPaneBodyHeight(double initialContentHeight)
    {
        // Non-finite or non-positive placeholders fall back to 1 so the frame never collapses.
        ContentHeight = double.IsFinite(initialContentHeight) && initialContentHeight > 0
            ? initialContentHeight : 1;
    }

    public double ContentHeight { get; private set; }
    /// <summary>최소 1px</summary>
    public double FrameHeight => Math.Max(1, ContentHeight);
    public int CurrentRk { get; private set; } = -1;

    /// <summary>파일 전환(= 새로운 runKey) 시작 — 이전 파일 잠금만 정리하고, 높이는 건드리지 않는다.</summary>
    public void BeginLoad(int rk)
    {
        // _lastApplied is kept across loads, so the first report of a new mail is compared with
        // the previous mail's height.
        CurrentRk = rk;
        _lockedRk = null;
    }

    /// <summary>높이 보고. 채택했으면 값, 거부했으면 null.</summary>
    public double? Offer(int rk, double height)
    {
        if (rk != CurrentRk) return null; // 지난 파일이 늦게 보낸 값
        if (!(height > 0)) return null;   // NaN/0/음수는 거부
        if (!double.IsFinite(height) || height >= MaxHeight) return null;
        var lastApplied = _lastApplied > 0 ? _lastApplied : ContentHeight;
        // Once locked, only growth past UnlockDelta passes. With 600 accepted, 800 is rejected and
        // 801 is accepted.
        if (_lockedRk == rk && height <= lastApplied + UnlockDelta) return null;
        // Jitter of 8 px or less is ignored; for example, 400 after 405 is rejected.
        if (Math.Abs(lastApplied - height) <= MinDelta) return null; // 부동소수
        var inPlaceholderBand = height >= PlaceholderLow && height <= PlaceholderHigh;
        _lastApplied = height;
        ContentHeight = height;
        // A value of 400 falls in the placeholder band, so it is accepted but leaves the lock open
        // for the real height.
        if (height >= LockMinHeight && !inPlaceholderBand) _lockedRk = rk;
        return height;
    }

    /// <summary>
    /// The cache is static and shared by every instance, so access is serialized through one lock.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly LinkedList<(string Key, double H)> _lru = new();
    private static readonly Dictionary<string, LinkedListNode<(string Key, double H)>> _index =
        new(StringComparer.Ordinal);

    /// <summary>메일 키별로 기억된 최종 높이(없으면 null).</summary>
    public static double? Cached(string mailKey)
    {
        if (string.IsNullOrEmpty(mailKey)) return null;
        lock (_gate)
        {
            if (!_index.TryGetValue(mailKey, out var node)) return null;
            // A hit moves the entry to the front, so reads also keep it from eviction.
            _lru.Remove(node);
            _lru.AddFirst(node); // 최근 사용 승격
            return node.Value.H;
        }
    }

    /// <summary>메일 키별 최종 높이를 기록한다 — 용량을 넘으면 가장 오래 쓰지 않은 항목을 버린다.</summary>
    public static void Remember(string mailKey, double height)
    {
        // Empty keys and non-finite or non-positive heights are not stored.
        if (string.IsNullOrEmpty(mailKey) || !double.IsFinite(height) || height <= 0) return;
        lock (_gate)
        {
            // Re-recording a key replaces its node, so each key has only one list entry.
            if (_index.TryGetValue(mailKey, out var old)) _lru.Remove(old);
            var node = new LinkedListNode<(string Key, double H)>((mailKey, height));
            _lru.AddFirst(node);
            _index[mailKey] = node;
            // Entries are evicted from the tail, the least recently used, until at most 512
            // remain.
            while (_lru.Count > CacheCapacity)
            {
                var last = _lru.Last!;
                _lru.RemoveLast();
                _index.Remove(last.Value.Key);
            }
        }
    }

}
