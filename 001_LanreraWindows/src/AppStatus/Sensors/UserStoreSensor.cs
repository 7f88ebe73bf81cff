/*
 * Reports failures in the per-user store lifecycle: controller creation, store readiness timeout,
 * self-deallocation and initialization. Each method builds op and function or account tags and
 * passes them to Emit, which raises AppPersistenceInitError under module UserStoreManager. The
 * methods that take an email add a normalized account reference, plus an accountIdHash tag when
 * ComputeAccountHash returns a non-empty value.
 */
using Serilog;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// UserStoreSensor (V3.7) — 유저별 저장소 라이프사이클 실패. 계정별 DB 초기화/준비 타임아웃/셀프 해제/
/// 컨트롤러 생성 실패.
/// </summary>
public static class UserStoreSensor
{
    /// <summary>DB 컨트롤러 생성 실패(null).</summary>
    public static void ControllerCreationFailed(string function, string email = "") {
        var tags = new Dictionary<string, string> { ["op"] = "controller_creation_failed", ["function"] = function };
        // The email tag is left out for an empty email, but the hash is still computed from it.
        if (!string.IsNullOrEmpty(email)) { tags["email"] = PIIRedactor.NormalizedAccountRef(email); }
        var accountHash = TelemetryRuntime.ComputeAccountHash(email);
        if (!string.IsNullOrEmpty(accountHash)) { tags["accountIdHash"] = accountHash; }
        // Creation and initialization failures go out at Error; timeout and self-deallocation go
        // out at Warning.
        Emit(ErrorLevel.Error, tags);
    }

    public static void StoreReadyTimeout(string function)
        => Emit(ErrorLevel.Warning, new() { ["op"] = "store_ready_timeout", ["function"] = function });

    public static void SelfDeallocated(string function)
        => Emit(ErrorLevel.Warning, new() { ["op"] = "self_deallocated", ["function"] = function });

    public static void InitializationFailed(string email) {
        // Unlike controller creation, the email tag is always added here, even for an empty email.
        var tags = new Dictionary<string, string> { ["op"] = "initialization_failed", ["email"] = PIIRedactor.NormalizedAccountRef(email) };
        var accountHash = TelemetryRuntime.ComputeAccountHash(email);
        if (!string.IsNullOrEmpty(accountHash)) { tags["accountIdHash"] = accountHash; }
        Emit(ErrorLevel.Error, tags);
    }

    /// <summary>
    /// The screen in the context is null and the function is always "emit", whichever method
    /// called.
    /// </summary>
    static void Emit(ErrorLevel level, Dictionary<string, string> tags)
        => SensorHub.Raise(ErrorCode.AppPersistenceInitError, new(null, "UserStoreManager", "emit"), level, tags: tags);
}
