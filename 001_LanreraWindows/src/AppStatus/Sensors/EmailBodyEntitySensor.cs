/*
 * Builds tagged telemetry events about email bodies: duplicate bodies found on create, a body
 * recovered by fetching from the DB, and the counts from the startup reconcile pass. Each public
 * method fills a string-to-string tag map whose "op" entry names the event. It adds a hashed
 * account id when one can be computed. It then hands the map to SensorHub.Escalate at Error level,
 * together with the current screen name. DetectAndReportDuplicateBody only reshapes its input and
 * forwards it to DuplicateCreateDetected.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// Telemetry cho body email: phat hien body duplicate, body recover qua DB,
/// va DB cleanup pass. Moi event di qua SensorHub.Escalate.
/// </summary>
public static class EmailBodyEntitySensor
{
    /// <summary>
    /// Falls back to "-" when the runtime has no current screen name (null or empty), so every
    /// event carries a non-blank screen value.
    /// </summary>
    private static string SafeScreen()
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        return string.IsNullOrEmpty(screen) ? "-" : screen;
    }

    /// <summary>
    /// Sensor #24 — body duplicate create detected.
    /// Truyen: path (replace/new), emailID, existing objectIDs, existing has-content flags.
    /// </summary>
    public static void DuplicateCreateDetected(
        string path,
        string emailID,
        IReadOnlyList<string> existingObjectIDs,
        IReadOnlyList<bool> existingHasContent,
        string? accountEmail = null,
        string module = "EmailBodyEntity",
        string function = "")
    {
        // The two lists are joined separately into comma-separated strings, so a reader lines them
        // up only by position; callers must pass them in the same order. For example, IDs
        // ["a","b"] with flags [true,false] give existing_object_ids "a,b", existing_has_content
        // "1,0" and existing_count "2".
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "body_duplicate_create_detected",
            ["path"] = path,
            ["email_id"] = emailID,
            ["existing_count"] = existingObjectIDs.Count.ToString(),
            ["existing_object_ids"] = string.Join(",", existingObjectIDs),
            ["existing_has_content"] = string.Join(",", existingHasContent.Select(b => b ? "1" : "0"))
        };
        // The accountIdHash tag is added only when the hash comes back non-empty, so the tag may
        // be missing rather than blank.
        var aHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        // Uses ErrorLevel.Error even though this is a detection event, the same level the recovery
        // and reconcile events below use.
        SensorHub.Escalate(ErrorCode.BodyDuplicateDetected, SafeScreen(), module, function,
            ErrorLevel.Error, extraTags: ctx);
    }

    /// <summary>
    /// Convenience: chuyen list (ObjectID, HasContent) thanh 2 list + emit.
    /// </summary>
    public static void DetectAndReportDuplicateBody(
        string path,
        string emailID,
        string? accountEmail,
        IReadOnlyList<(string ObjectID, bool HasContent)> existing,
        string module = "EmailBodyEntity",
        string function = "")
    {
        // Null or empty input sends nothing, so a single call site can run this without first
        // checking whether any duplicates exist.
        if (existing is null || existing.Count == 0) return;
        // Both lists are projected from the same source in the same order, which keeps ids[i] and
        // flags[i] describing the same existing body.
        var ids = existing.Select(e => e.ObjectID).ToList();
        var flags = existing.Select(e => e.HasContent).ToList();
        DuplicateCreateDetected(path, emailID, ids, flags, accountEmail, module, function);
    }

    /// <summary>
    /// Sensor #25 — body recovered via DB fetch.
    /// </summary>
    public static void BodyRecovered(
        string emailID,
        string recoveredObjectID,
        bool hasContent,
        int totalDbBodies,
        string? accountEmail = null,
        string module = "EmailStoreManager",
        string function = "")
    {
        // recovered_has_content is encoded as "1" or "0", matching the flag format used for
        // duplicates; total_db_bodies is the count the caller passes in.
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "body_recovered_via_db_fetch",
            ["email_id"] = emailID,
            ["recovered_object_id"] = recoveredObjectID,
            ["recovered_has_content"] = hasContent ? "1" : "0",
            ["total_db_bodies"] = totalDbBodies.ToString()
        };
        var aHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        SensorHub.Escalate(ErrorCode.BodyRecovered, SafeScreen(), module, function,
            ErrorLevel.Error, extraTags: ctx);
    }

    /// <summary>
    /// Sensor #26 — body reconciled at startup (fixed rows + deleted orphans).
    /// </summary>
    public static void BodyReconciled(
        string? accountEmail,
        int fixedCount,
        int deletedOrphans,
        string module = "EmailStoreManager",
        string function = "")
    {
        // Carries only counts and no email id, since this event sums up a whole reconcile pass
        // rather than a single email.
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "body_reconciled_at_startup",
            ["fixed_count"] = fixedCount.ToString(),
            ["deleted_orphans"] = deletedOrphans.ToString()
        };
        var aHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        SensorHub.Escalate(ErrorCode.BodyReconciled, SafeScreen(), module, function,
            ErrorLevel.Error, extraTags: ctx);
    }
}
