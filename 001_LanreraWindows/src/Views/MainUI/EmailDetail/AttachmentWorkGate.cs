/*
 * Tracks which mail attachments have work in progress, keyed by KeyFor (mail "m1", index 2 gives
 * "m1#2"), so the same attachment is not opened twice at once. A caller starts with TryBegin, may
 * mark the download finished with FetchDone, and releases the key with Complete or End. IsBusy and
 * IsFetching read the same map, and every access takes one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

public sealed class AttachmentWorkGate
{
    private readonly object _lock = new();
    /// <summary>
    /// A key present means busy; its value stays true only while the attachment data is still being
    /// fetched.
    /// </summary>
    private readonly Dictionary<string, bool> _work = new(StringComparer.Ordinal);

    /// <summary>BeginWork/EndWork의 gate 키와 동일한 "mailId#index" 형태.</summary>
    public static string KeyFor(string mailId, int index) => (mailId ?? string.Empty) + "#" + index.ToString(CultureInfo.InvariantCulture);

    public bool TryBegin(string mailId, int index, bool fetching, string? action = null)
    {
        bool ok;
        lock (_lock)
        {
            var k = KeyFor(mailId, index);
            ok = !_work.ContainsKey(k);
            if (ok)
                _work[k] = fetching;
        }
        // Logging happens after the lock is released.
        if (!ok)
            Log.Information("[리딩펜/첨부열기] 드롭 — 사유=같은 첨부 작업 진행 중(겹침 막음) idx={Idx} action={Action} mail={Mail}",
                index, action ?? "(없음)", LogPrivacy.MailTag(mailId));
        return ok;
    }

    public bool FetchDone(string mailId, int index)
    {
        lock (_lock)
        {
            var key = KeyFor(mailId, index);
            // False when nothing is registered or the fetch was already marked done, so only the
            // first call after a fetching TryBegin returns true.
            if (!_work.TryGetValue(key, out var f) || !f)
                return false;
            _work[key] = false;
            return true;
        }
    }

    public bool Complete(string mailId, int index, bool ok, string action, bool fetched, string fileName)
    {
        // The entry is removed before logging; the result is false if nothing was registered.
        var ended = End(mailId, index);
        Log.Information("[리딩펜/첨부열기] 호출 종료 — 결과={Ok} idx={Idx} 파일={File} action={Action} 받아옴={Fetch} mail={Mail}",
            ok, index, LogPrivacy.ShapeFiles(new[] { fileName }), action ?? "open", fetched, LogPrivacy.MailTag(mailId));
        return ended;
    }

    public bool End(string mailId, int index)
    {
        lock (_lock)
            return _work.Remove(KeyFor(mailId, index));
    }

    public bool IsBusy(string mailId, int index)
    {
        lock (_lock)
            return _work.ContainsKey(KeyFor(mailId, index));
    }

    public bool IsFetching(string mailId, int index)
    {
        lock (_lock)
            return _work.TryGetValue(KeyFor(mailId, index), out var fetching) && fetching;
    }
}
