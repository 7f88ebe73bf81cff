namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// 오류 한 가지를 같은 세션에서 얼마나 반복해서 만났는지 알려 주는 표식.
/// </summary>
/// <param name="Code">묶어서 센 오류 코드.</param>
/// <param name="FirstAtUtc">이 오류가 이 세션에서 처음 나타난 시각(UTC).</param>
/// <param name="Count">기록된 누계.</param>
public sealed record DiagnosticErrorStorm(string Code, DateTime FirstAtUtc, int Count);
