using Serilog.Core;
using Serilog.Events;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 개인정보 병목 — 모든 로그 목적지 앞에 서는 싱크. 문자열 속성 값과 예외 글에서 비밀 값과
/// 이메일 주소를 가린 뒤(<see cref="LogPrivacy.Scrub"/>) 안쪽 싱크로 넘긴다. 안쪽 싱크는
/// 팩토리로 만들어, 파일을 잠시 놓아야 할 때(<see cref="ReleaseFileWhile"/>) 닫았다 다시 연다.
/// </summary>
public sealed class LogScrubSink : ILogEventSink, IDisposable
{
    private readonly Func<ILogEventSink> _factory;
    private readonly object _gate = new();
    private ILogEventSink? _inner;
    private bool _disposed;

    public LogScrubSink(Func<ILogEventSink> factory)
    {
        _factory = factory;
        _inner = factory();
    }

    /// <summary>본 파일(Information 이상) 앞의 병목을 세운다.</summary>
    public static LogScrubSink Install(Func<ILogEventSink> factory) => new(factory);

    /// <summary>세워 둔 상세 파일 병목 — 보관 정리가 파일을 놓게 할 때 쓴다.</summary>
    public static LogScrubSink? Detail { get; private set; }

    /// <summary>상세 파일(Debug 이하) 앞의 병목을 세우고 <see cref="Detail"/>로 둔다.</summary>
    public static LogScrubSink InstallDetail(Func<ILogEventSink> factory) => Detail = new(factory);

    public void Emit(LogEvent logEvent)
    {
        var scrubbed = Scrub(logEvent);
        lock (_gate)
        {
            _inner?.Emit(scrubbed);
        }
    }

    /// <summary>안쪽 싱크(파일)를 닫은 채 <paramref name="action"/>을 하고 다시 연다.</summary>
    public void ReleaseFileWhile(Action action)
    {
        lock (_gate)
        {
            (_inner as IDisposable)?.Dispose();
            _inner = null;
            try
            {
                action();
            }
            finally
            {
                if (!_disposed) _inner = _factory();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            (_inner as IDisposable)?.Dispose();
            _inner = null;
        }
    }

    private static LogEvent Scrub(LogEvent e)
    {
        var props = e.Properties.Select(p => new LogEventProperty(p.Key, ScrubValue(p.Value)));
        var ex = e.Exception is null ? null : new ScrubbedException(e.Exception, LogPrivacy.Scrub(e.Exception.ToString()));
        return new LogEvent(e.Timestamp, e.Level, ex, e.MessageTemplate, props);
    }

    private static LogEventPropertyValue ScrubValue(LogEventPropertyValue value) => value switch
    {
        ScalarValue { Value: string s } => new ScalarValue(LogPrivacy.Scrub(s)),
        SequenceValue seq => new SequenceValue(seq.Elements.Select(ScrubValue)),
        StructureValue st => new StructureValue(st.Properties.Select(p => new LogEventProperty(p.Name, ScrubValue(p.Value))), st.TypeTag),
        DictionaryValue d => new DictionaryValue(d.Elements.Select(kv => new KeyValuePair<ScalarValue, LogEventPropertyValue>(kv.Key, ScrubValue(kv.Value)))),
        _ => value,
    };
}
