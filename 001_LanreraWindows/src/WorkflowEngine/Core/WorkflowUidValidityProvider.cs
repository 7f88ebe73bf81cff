using Lanrera.Windows.Repositories;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// IMAP UID VALIDITY — 계정별 안정 상수(1) 사용.
///
/// VALIDITY 는 메일함·폴더 종류에 의존하지 않는다.
/// </summary>
public sealed class WorkflowUidValidityProvider
{
    private readonly ISyncMetadataRepository? _syncMeta;

    public WorkflowUidValidityProvider(ISyncMetadataRepository? syncMeta = null)
    {
        _syncMeta = syncMeta;
    }

    /// <summary>계정 안정 VALIDITY. 폴더 변경과 무관하게 항상 <see cref="StableValidity"/>.</summary>
    public uint? UidValidity(string accountEmail)
    {
        // A blank account yields null rather than the constant, so callers can tell a missing
        // account from a valid one.
        if (string.IsNullOrWhiteSpace(accountEmail)) return null;
        return StableValidity;
    }

    /// <summary>
    /// Every account gets the same value, so it never changes when folders or mailboxes change.
    /// </summary>
    internal const uint StableValidity = 1u;
}
