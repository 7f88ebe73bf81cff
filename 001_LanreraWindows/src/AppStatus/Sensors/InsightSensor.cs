/*
 * Turns Insight failures into Error-level signals through SensorHub under the "Insights" category.
 * Each public method picks its own error code and passes through one private helper, which puts
 * the caller's op into the tags. Mail send failures are the exception: they go to OutboxSensor
 * instead.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    /// <summary>
    /// Insight 생성/계산/내보내기/읽음 추적/업로드 실패 감지기.
    /// 메일 발송 실패는 OutboxSensor 로 위임한다.
    /// </summary>
    public static class InsightSensor
    {
        /// <summary>
        /// Shared by every method except MailSendFailed. It escalates at Error level with the fixed
        /// "Insights" category, the caller's module, an empty string in the next slot, and the
        /// merged tag set.
        /// </summary>
        private static void Escalate(ErrorCode code, string module, string op, Exception? error, Dictionary<string, string>? extraTags)
        {
            var tags = new Dictionary<string, string> { ["op"] = op };
            // Caller tags are copied after "op", so a caller tag with the same key wins. For
            // example, op "save" with extraTags {op: "retry"} is sent as op=retry.
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            SensorHub.Escalate(
                code,
                "Insights",
                module,
                "",
                ErrorLevel.Error,
                error,
                extraTags: tags);
        }

        /// <summary>Insight 인스턴스 생성 실패.</summary>
        public static void CreationFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
            => Escalate(ErrorCode.InsightCreationFailed, module, op, error, extraTags);

        /// <summary>Insight 계산 실패.</summary>
        public static void CalculationFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
            => Escalate(ErrorCode.InsightCalculationFailed, module, op, error, extraTags);

        /// <summary>Insight 내보내기 실패.</summary>
        public static void ExportFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
            => Escalate(ErrorCode.InsightExportFailed, module, op, error, extraTags);

        /// <summary>Insight 메일 발송 실패 — OutboxSensor 경유.</summary>
        public static void MailSendFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
        {
            // OutboxSensor always receives an exception, so a null error still produces a failure
            // signal with this fixed message.
            var ex = error ?? new Exception("Insight mail send failed");
            OutboxSensor.SendFailure("InsightMailSend", ex, 0);
        }

        /// <summary>Insight 읽음 추적 실패.</summary>
        public static void ReadTrackingFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
            => Escalate(ErrorCode.InsightReadTrackingFailed, module, op, error, extraTags);

        /// <summary>Insight 업로드 실패.</summary>
        public static void UploadFailed(string module, string op, Exception? error = null, Dictionary<string, string>? extraTags = null)
            => Escalate(ErrorCode.InsightUploadFailed, module, op, error, extraTags);
    }
}
