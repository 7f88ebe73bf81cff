/*
 * Reports keychain access failures as one open signal and later resolves it, using a single shared
 * instance that remembers the correlation id of the latest failure. NotifyFailed escalates and
 * stores that id. NotifyRecovered or NotifyWillTerminate then resolve under the id and clear it,
 * so a resolve should follow the failure it closes. Stop clears the stored id without sending
 * anything.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    /// <summary>
    /// Keychain 접근 실패 감지기. 로그인 단계에서는 발사하지 않는다.
    /// NotifyFailed 로 발사한 신호는 NotifyRecovered 또는 NotifyWillTerminate 로 해소한다.
    /// </summary>
    public sealed class KeychainSensor
    {
        public static readonly KeychainSensor Shared = new();
        private KeychainSensor() { }

        /// <summary>
        /// Correlation id of the latest unresolved failure. Null means nothing is open, and each
        /// new failure overwrites the previous id.
        /// </summary>
        private string? _lastCid;

        public void Start() { }
        public void Stop() => _lastCid = null;

        public void NotifyFailed(Exception? error = null, string? correlationId = null)
        {
            // During the login phase a failure is dropped completely and the stored id is left as
            // it was.
            if (TelemetryRuntime.IsLoginPhase) return;
            var ex = error ?? new Exception("Unknown keychain error");
            var cid = correlationId ?? Guid.NewGuid().ToString();
            _lastCid = cid;

            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Escalate(
                ErrorCode.UiKeychainAccessError,
                screen,
                "Keychain",
                "NotifyFailed",
                ErrorLevel.Error,
                ex,
                correlationId: cid);
        }

        public void NotifyRecovered(string? correlationId = null)
        {
            // An explicit id wins over the stored one.
            var cid = correlationId ?? _lastCid;
            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Resolve(ErrorCode.UiKeychainAccessError, screen, "Keychain", "NotifyRecovered", ErrorLevel.Info,
                correlationId: cid,
                extraTags: new Dictionary<string, string> { ["reason"] = "복구됨" });
            _lastCid = null;
        }

        public void NotifyWillTerminate()
        {
            var cid = _lastCid;
            // With no open failure there is nothing to close, so termination sends no signal.
            if (cid == null) return;
            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Resolve(ErrorCode.UiKeychainAccessError, screen, "Keychain", "NotifyWillTerminate", ErrorLevel.Info,
                correlationId: cid,
                extraTags: new Dictionary<string, string> { ["reason"] = "앱 종료" });
            _lastCid = null;
        }
    }
}
