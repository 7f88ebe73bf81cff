using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>이름 붙은 진단 상태 항목. Read는 싱크에 보조 자료를 넣으며 값을 읽어 온다.</summary>
public sealed record DiagnosticStateField(string Name, Func<DiagnosticStateSink, CancellationToken, Task<object>> Read);
