namespace Lanrera.Windows.Insights;

/// <summary>옛 계산 규칙 문서 다시 세기 결과 — 새 규칙으로 바꾼 문서 수와 옛 숫자로 둔 문서 수.</summary>
public sealed record InsightRecalcResult(int Recalculated, int Kept);
