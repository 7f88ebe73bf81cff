using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    /// <summary>
    /// LLM(AI) 호출 사용 지표 감지기.
    /// 원문·프롬프트는 보내지 않고 모델, 토큰 수, 지연 시간만 Info 레벨로 기록한다.
    /// </summary>
    public static class LLMUsageSensor
    {
        /// <summary>
        /// LLM 1회 호출의 비식별 사용 지표를 기록한다.
        /// 모델명이 비어 있으면 기록하지 않으며, 토큰 수는 0보다 클 때만 태그에 넣는다.
        /// </summary>
        public static void LogCall(string model, int promptTokens, int completionTokens, int durationMs)
        {
            // A null or empty model name drops the whole record.
            if (string.IsNullOrEmpty(model)) return;
            // A negative duration is clamped, so -5 is recorded as "0".
            var extra = new Dictionary<string, string>
            {
                ["model"] = model,
                ["duration_ms"] = Math.Max(0, durationMs).ToString(),
            };
            // A zero or negative token count leaves its tag out instead of recording "0".
            if (promptTokens > 0)
                extra["prompt_tokens"] = promptTokens.ToString();
            if (completionTokens > 0)
                extra["completion_tokens"] = completionTokens.ToString();
            // Usage is reported through Resolve at Info level, with no exception attached.
            SensorHub.Resolve(
                ErrorCode.LlmCall,
                context: new ErrorContext(file: "LLM", function: "call"),
                level: ErrorLevel.Info,
                error: null,
                tags: extra);
        }
    }
}
