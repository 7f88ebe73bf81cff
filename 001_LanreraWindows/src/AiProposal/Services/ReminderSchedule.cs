using System;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>알림 한 건의 시작·종료 시각과 종일 여부.</summary>
public sealed record ReminderSchedule(DateTime Start, DateTime? End, bool IsAllDay);
