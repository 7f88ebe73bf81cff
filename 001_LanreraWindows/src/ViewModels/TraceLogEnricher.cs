using Serilog.Core;
using Serilog.Events;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// Serilog 이벤트에 추적 접미사를 박는 enricher
/// </summary>
public sealed class TraceLogEnricher : ILogEventEnricher
{
    public const string PropertyName = "TraceSuffix";

    /// <summary>
    /// 빈 접미사는 상수 하나 — 이벤트마다 프로퍼티를 만들지 않는다
    /// </summary>
    private static readonly LogEventProperty Empty =
        new(PropertyName, new ScalarValue(string.Empty));

    /// <summary>
    /// 접미사 원천 — 외부 배선이 현재 추적 id 를 돌려주는 함수를 넣는다
    /// </summary>
    public static Func<(string Operation, string Conversation)?>? Current { get; set; }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        string suffix;
        try
        {
            var ids = Current?.Invoke();
            // The suffix is written only when the operation id has at least 8 characters and the
            // conversation id at least 4; the conversation is cut to its first 4.
            suffix = ids is { Operation.Length: >= 8 } o && o.Conversation.Length >= 4
                ? $" (trace {o.Operation}/{o.Conversation[..4]})"
                : string.Empty;
        }
        catch
        {
            suffix = string.Empty;
        }

        // AddPropertyIfAbsent keeps a TraceSuffix the caller set on the event.
        logEvent.AddPropertyIfAbsent(suffix.Length == 0
            ? Empty
            : propertyFactory.CreateProperty(PropertyName, suffix));
    }
}
