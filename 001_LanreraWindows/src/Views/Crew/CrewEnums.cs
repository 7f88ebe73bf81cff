namespace Lanrera.Windows.Views.Crew;

// Crew 화면이 쓰는 열거형 — JSON 에는 이름(문자열)으로 저장된다(CrewViewModel.JsonOptions).

/// <summary>Crew 문서 종류.</summary>
public enum CrewDocumentType
{
    Report,
    Draft,
    Suggestion,
    Collection,
}

/// <summary>Crew 자동화 수준.</summary>
public enum CrewAutomationLevel
{
    Observe,
    Suggest,
    SemiAuto,
    FullAuto,
}

/// <summary>Crew 설정 시트의 탭.</summary>
public enum CrewSettingsTab
{
    Overview,
    Schedule,
    Drafting,
}

/// <summary>감시 규칙이 메일을 고르는 기준.</summary>
public enum MailFilterType
{
    Sender,
    Subject,
    Keyword,
    Domain,
    Label,
}

/// <summary>감시 규칙에 걸린 메일에 할 일.</summary>
public enum MonitoringAction
{
    CollectData,
    SuggestWorkflow,
    AutoProcess,
    NotifyUser,
}

/// <summary>시스템 보고 주기.</summary>
public enum ReportFrequency
{
    Realtime,
    Daily,
    Weekly,
}
