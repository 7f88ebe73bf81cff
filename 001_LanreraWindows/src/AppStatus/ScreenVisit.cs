using System;

namespace Lanrera.Windows.AppStatus;

/// <summary>방문한 화면 한 건 — 화면 표시명과 방문 시각.</summary>
public sealed record ScreenVisit(string Screen, DateTimeOffset At);
