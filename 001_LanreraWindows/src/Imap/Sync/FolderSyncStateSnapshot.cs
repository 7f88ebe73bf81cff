namespace Lanrera.Windows.Imap.Sync;

/// <summary>ローカル同期状態の読み取り専用スナップショット</summary>
/// <param name="AccountTag">アカウント識別タグ</param>
/// <param name="FolderRole"><c>Inbox</c> / <c>Sent</c> 等</param>
/// <param name="HeaderCompleted">ヘッダフル同期が完了しているか</param>
/// <param name="HeaderInProgress">ヘッダフル同期が途中か</param>
/// <param name="BodyCompleted">本文同期が完了しているか</param>
/// <param name="BodyInProgress">本文同期が途中か</param>
/// <param name="LastUid">最後に処理した UID</param>
/// <param name="BodyHeaderCount">本文対象ヘッダの総数（進捗分母）</param>
/// <param name="BodyDoneCount">本文を保存し終えた件数（進捗分子）</param>
/// <param name="SweepNextUid">backward sweep で次に走査する UID</param>
public sealed record FolderSyncStateSnapshot(
    string AccountTag,
    string FolderRole,
    bool HeaderCompleted,
    bool HeaderInProgress,
    bool BodyCompleted,
    bool BodyInProgress,
    long LastUid,
    int BodyHeaderCount,
    int BodyDoneCount,
    long SweepNextUid);
