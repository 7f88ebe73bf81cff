using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    /// <summary>
    /// Mailbox 명령 서비스(MailboxCommandService) 실패 신호 감지기.
    /// op 와 선택적 사유(reason)를 태그로 발사한다.
    /// accountEmail 은 TelemetryRuntime.ComputeAccountHash 경유 해시만 태그에 첨부.
    /// </summary>
    public static class MailboxCommandSensor
    {
        public static void Failed(string op, string screen = "Mailbox", string? reason = null, string? accountEmail = null)
        {
            var extraTags = new Dictionary<string, string> { ["op"] = op };
            // A null reason leaves the tag out. An empty string is still attached.
            if (reason != null)
                extraTags["reason"] = reason;
            // Only the hash is tagged, never the raw address. If the hash comes back null or
            // empty, the tag is skipped.
            var accountHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
            if (!string.IsNullOrEmpty(accountHash))
                extraTags["accountIdHash"] = accountHash!;
            // These failures are reported under the AI tool execution error code, with the fixed
            // module name "MailboxCommandService".
            SensorHub.Escalate(
                ErrorCode.AiToolExecutionFailed,
                screen,
                "MailboxCommandService",
                "",
                ErrorLevel.Error,
                extraTags: extraTags);
        }
    }
}
