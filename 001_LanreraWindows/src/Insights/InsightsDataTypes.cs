using System.Collections.Generic;
using System;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Spalten fuer Insights-Kalender (pro Konto, wie Total vs Period vs Auto Accounting).
/// </summary>
public sealed record AccountCalendarStat(
    string Email,
    int TotalAll,
    int TotalAuto,
    int TotalRegistered,
    int PeriodAll,
    int PeriodAuto,
    int PeriodRegistered,
    int CreatedInStartIn,
    int CreatedInStartOut,
    int CreatedOutStartIn);

/// <summary>
/// Ergebnis des Feature-Lesers im IO-Hintergrundlauf.
/// </summary>
public sealed record FeaturesResult(
    IReadOnlyList<AccountCalendarStat> CalendarStats,
    IReadOnlyList<FeatureAiAccountItems>? AiItems = null);

/// <summary>
/// Mail-Eintrag als Ergebnis des Feature-Lesers fuer das AI-Training.
/// </summary>
public sealed record FeatureAiMailItem(
    string Sender,
    string SenderEmail,
    string Subject,
    DateTime? Timestamp);

/// <summary>
/// AI-Eintraege pro Konto.
/// </summary>
public sealed record FeatureAiAccountItems(
    string Account,
    IReadOnlyList<FeatureAiMailItem> SuggestedNotDone,
    IReadOnlyList<FeatureAiMailItem> DoneWithoutSuggestion);
