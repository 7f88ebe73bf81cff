using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Imap;

/// <summary>UID 헤더 청크의 DB 수렴점 추적.
/// 폴더 역할(받은편지함/보낸편지함…)마다 요청 순서대로 슬롯을 등록하고,
/// 청크가 끝날 때마다 앞에서부터 연속으로 완료된 슬롯들의 최대 UID를
/// 돌려받는다. 가장 이른 슬롯이 아직 진행 중이면 "아직"(null).</summary>
internal sealed class HeaderChunkCursor {
    /// <summary>
    /// Slots stay in registration order per role; the floor only advances across a leading run of
    /// finished slots, so order of Register calls matters.
    /// </summary>
    private readonly Dictionary<string, List<Slot>> _byRole
        = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <param name="role">폴더 역할(Inbox/Sent 등)</param>
    /// <param name="startUid">청크의 시작 UID</param>
    public void Register(string role, uint startUid) {
        lock (_gate) {
            if (!_byRole.TryGetValue(role, out var c)) {
                _byRole[role] = c = [];

            }
            c.Add(new Slot { Start = startUid });
        }
    }

    /// <summary>한 청크가 끝났을 때. 반환: DB 수렴점. 진행 중이면 null</summary>
    /// <param name="role">청크가 속한 폴더 역할</param>
    /// <param name="startUid">등록 시의 시작 UID</param>
    /// <param name="maxUid">청크의 최대 UID, 비어 있었으면 -1</param>
    public long? Complete(string role, uint startUid, long maxUid) {
        lock (_gate) {
            if (!_byRole.TryGetValue(role, out var c)) {
                return null;

            }
            foreach (var slot in c) {
                // Matches the first unfinished slot with this start, so duplicate starts complete
                // one at a time; an unknown start marks nothing.
                if (slot.Start == startUid && !slot.Done) {
                    slot.Done = true;
                    slot.MaxUid = maxUid;
                    break;
                }
            }
            var floor = -1L;
            foreach (var slot in c) {
                if (!slot.Done) {
                    break;
                }
                // An empty chunk keeps -1 and never lowers the floor. Example: slots done with
                // 120, -1, 95 give 120.
                if (slot.MaxUid > floor) {
                    floor = slot.MaxUid;
                }
            }
            // Also null when every leading finished chunk was empty, not only when the earliest is
            // pending.
            return floor < 0 ? null : floor;
        }
    }

    private sealed class Slot {
        public uint Start;
        public bool Done;
        public long MaxUid = -1;

    }
}
