namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>승인 기억의 종류 — 이름은 기록(ApprovalRecord.Kind)에 문자열로 남는다.</summary>
public enum ApprovalKind
{
    ToolOnly,
    MailManage,
    RetryOnly,
    Workflow
}

/// <summary>승인 기억 판정.</summary>
public enum ApprovalVerdict
{
    None,
    Hit,
    AlreadyDone
}

/// <summary>승인된 호출의 실행 결과.</summary>
public enum ApprovalOutcome
{
    Done,
    Failed,
    Unknown
}

/// <summary>승인 표의 칸 — 바뀐 칸을 카드에 보인다.</summary>
public enum ApprovalField
{
    Account,
    To,
    Cc,
    Bcc,
    Subject,
    Body,
    Attachments,
    Target,
    Action,
    Definition,
    Arguments
}

/// <summary>메일 확인 카드 종류.</summary>
public enum MailCardKind
{
    Send,
    Manage
}

/// <summary>발송 경로.</summary>
public enum MailSendVia
{
    NewMail,
    Reply,
    Forward,
    Draft,
    ComposeScreen
}

/// <summary>관리 카드의 작용.</summary>
public enum MailManageAction
{
    Delete,
    Archive,
    MarkRead,
    MarkUnread,
    Flag,
    Unflag
}
