namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 도구 권한 레벨. ReadOnly 는 조회만, Write 는 앱 안의 상태를 바꾸고,
/// Destructive 는 메일 발송·삭제처럼 되돌릴 수 없는 바깥 작용이다.
/// </summary>
public enum McpToolPermissionLevel
{
    ReadOnly,
    Write,
    Destructive
}

/// <summary>파라미터 스키마 타입 — McpToolRegistry.ToolDefinitions 가 JSON Schema 타입으로 옮긴다.</summary>
public enum McpParamType
{
    String,
    Int,
    Bool,
    StringArray,
    Object
}

/// <summary>도구 호출 표시용 카테고리 (아이콘·색). 이름으로 못 찾으면 Unknown.</summary>
public enum McpToolCategory
{
    Unknown,
    MailRead,
    MailWrite,
    MailManage,
    Contact,
    Calendar,
    Analysis,
    Workflow,
    External,
    UserInteraction,
    DataSheet,
    WebCrawl,
    FileSystem,
    Automation,
    Document,
    Attachment,
    Navigation,
    ConversationHistory
}

/// <summary>
/// MCP 도구 공통 프로토콜 — 이름, 설명, 파라미터 스키마, 권한 레벨, 실행.
/// </summary>
public interface IMcpTool
{
    string Name { get; }
    string Description { get; }
    IReadOnlyDictionary<string, McpParamDef> ParameterSchema { get; }
    McpToolPermissionLevel PermissionLevel { get; }
    Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> parameters);
}

/// <summary>실행 전에 메일 확인 카드를 만들어 보여 주는 도구 (발송·관리).</summary>
public interface IMcpMailCardPreview
{
    Task<MailConfirmCard?> PreviewMailCardAsync(IReadOnlyDictionary<string, object> p);
}

/// <summary>실행 전에 워크플로의 바깥 작용 요약을 만들어 보여 주는 도구.</summary>
public interface IMcpOutwardPreview
{
    Task<WorkflowOutwardSummary?> PreviewOutwardAsync(IReadOnlyDictionary<string, object> p);
}

/// <summary>노드 설정에 새로 들어갈 웹 주소를 실행 전에 알려 주는 도구.</summary>
public interface IMcpNodeWebAddressSource
{
    Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object> p);
}

/// <summary>에이전트가 여는 화면.</summary>
public enum McpAgentScreen
{
    ComposeReview,
    MailFinder
}

/// <summary>ask_user 질문 형식.</summary>
public enum McpAskUserType
{
    SingleSelect,
    MultiSelect,
    TextInput,
    Confirm
}

/// <summary>compose 화면에 발송을 요청한 결과.</summary>
public enum McpComposeSendOutcome
{
    Requested,
    NoScreen,
    NotOpen,
    NoRecipient,
    ScreenRejected,
    NoResponse
}
