namespace Lanrera.Windows.WorkflowEngine.Mcp;

// MARK: - Parameter Schema

public sealed class McpParamDef
{
    /// <summary>
    /// Maps to a JSON Schema type in McpToolRegistry.ToolDefinitions; a type with no case there is
    /// exported with no "type" key at all.
    /// </summary>
    public McpParamType Type { get; }
    /// <summary>
    /// Sent to the AI model as the property's "description", so it is written for the model rather
    /// than for users.
    /// </summary>
    public string Description { get; }
    /// <summary>
    /// Only controls whether the name goes into the exported "required" list. Nothing here enforces
    /// it at run time; each tool has to check for its own missing parameters.
    /// </summary>
    public bool Required { get; }

    public McpParamDef(McpParamType type, string description, bool Required = false)
    {
        Type = type;
        Description = description;
        this.Required = Required;
    }
}

// MARK: - Tool Protocol

/// <summary>
/// MCP 도구 공통 인터페이스. 각 도구는 이름과 파라미터 스키마를 선언하고
/// 실행 메서드를 구현한다. 워크플로우 엔진과 AI 모델 모두 이 인터페이스를 통해
/// 동일 로직에 접근한다.
/// </summary>
public abstract class McpToolBase : IMcpTool
{
    /// <summary>도구 식별자 (snake_case)</summary>
    public abstract string Name { get; }

    /// <summary>도구 설명 (AI 모델에 전달)</summary>
    public abstract string Description { get; }

    /// <summary>파라미터 스키마 (딕셔너리)</summary>
    public abstract IReadOnlyDictionary<string, McpParamDef> ParameterSchema { get; }

    /// <summary>
    /// 도구 실행
    /// </summary>
    public abstract Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> parameters);

    /// <summary>
    /// 권한 레벨 — default: ReadOnly (override 없는 도구는 모두 ReadOnly)
    /// </summary>
    public virtual McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.ReadOnly;
}

/// <summary>
/// 도구 실행 시 발생할 수 있는 예외
/// </summary>
public sealed class McpToolException : Exception
{
    /// <summary>
    /// Lets callers branch on the kind of failure without parsing the localised message text.
    /// </summary>
    public enum Kind
    {
        MissingParameter,
        InvalidParameter,
        ExecutionFailed,
        Timeout
    }

    public Kind ErrorKind { get; }

    /// <summary>
    /// The constructor is private, so every instance comes from the factory methods below, and the
    /// kind always matches the message prefix.
    /// </summary>
    private McpToolException(Kind kind, string message) : base(message)
    {
        ErrorKind = kind;
    }

    /// <summary>
    /// p is put into the message as written, so pass the schema key the model used, for example
    /// "to".
    /// </summary>
    public static McpToolException MissingParameter(string p) =>
        new(Kind.MissingParameter, $"필수 파라미터 누락: {p}");

    public static McpToolException InvalidParameter(string p) =>
        new(Kind.InvalidParameter, $"잘못된 파라미터: {p}");

    public static McpToolException ExecutionFailed(string msg) =>
        new(Kind.ExecutionFailed, $"실행 실패: {msg}");

    public static McpToolException Timeout(string msg) =>
        new(Kind.Timeout, $"시간 초과: {msg}");
}

/// <summary>
/// 도구 실행 결과
/// </summary>
public sealed class McpToolResult
{
    public bool Success { get; }
    public object? Data { get; }
    public string? Error { get; }

    /// <summary>
    /// 의미 키 기반 요약 — UI 에서 AI summary 대신 이 키로 로캘 문구를 렌더링.
    /// 로캘 독립적.
    /// </summary>
    public string? MessageKey { get; }
    public IReadOnlyList<string>? MessageArgs { get; }

    /// <summary>
    /// "연속 2회 이상 동일한 실패" 휴먼 개입 힌트.
    /// 실패 건에서만 true 가 의미 있으며 기본값은 false.
    /// </summary>
    public bool IsSelfCorrectionHint { get; }

    /// <summary>
    /// One private constructor backs every factory method. Success is fixed by the factory, so a
    /// result cannot be both successful and carry an error from Ok.
    /// </summary>
    private McpToolResult(bool success, object? data, string? error,
                          string? messageKey = null, bool selfCorrectionHint = false,
                          IReadOnlyList<string>? messageArgs = null) =>
        (Success, Data, Error, MessageKey, IsSelfCorrectionHint, MessageArgs) =
            (success, data, error, messageKey, selfCorrectionHint, messageArgs);

    /// <summary>
    /// Data may be null here; ToJson then leaves out the "data" key instead of writing null.
    /// </summary>
    public static McpToolResult Ok(object? data = null) =>
        new(true, data, null);

    /// <summary>
    /// Plain failure with no MessageKey, so the UI has no locale key to render and can only show
    /// the error text.
    /// </summary>
    public static McpToolResult Fail(string error) =>
        new(false, null, error);

    /// <summary>
    /// 키 기반 실패 결과 — UI 는 <paramref name="messageKey"/> 로 AI summary 대신 로캘 문구 렌더.
    /// </summary>
    public static McpToolResult Fail(string error, string messageKey,
        bool selfCorrectionHint = false, IReadOnlyList<string>? messageArgs = null) =>
        new(false, null, error, messageKey, selfCorrectionHint, messageArgs);

    /// <summary>실패 컨텍스트(정확 추천 후보 등)를 data 로 전달해야 할 때의 키 기반 실패 결과.</summary>
    public static McpToolResult FailWithData(string error, object data, string? messageKey = null) =>
        new(false, data, error, messageKey, false);

    /// <summary>
    /// Wire shape returned to the model. Only "success" is always present. "data" and "error" are
    /// left out when null, and MessageKey, MessageArgs and IsSelfCorrectionHint are never
    /// serialized, because they are meant only for the UI. With FailWithData, both "data" and
    /// "error" appear.
    /// </summary>
    public Dictionary<string, object?> ToJson()
    {
        var dict = new Dictionary<string, object?>
        {
            ["success"] = Success
        };
        if (Data is not null)
        {
            dict["data"] = Data;
        }
        if (Error is not null)
        {
            dict["error"] = Error;
        }
        return dict;
    }
}

// MARK: - Tool Registry

/// <summary>
/// 모든 MCP 도구를 등록하고 관리하는 레지스트리
/// </summary>
public sealed class McpToolRegistry
{
    /// <summary>
    /// Keyed by the tool's Name with the default ordinal, case-sensitive comparer, so "Send_Email"
    /// and "send_email" are different entries.
    /// </summary>
    private readonly Dictionary<string, IMcpTool> _tools = new();

    /// <summary>
    /// 도구 등록
    /// </summary>
    public void Register(IMcpTool tool)
    {
        // The indexer overwrites, so registering a second tool with the same Name silently
        // replaces the first instead of throwing; the last registration wins.
        _tools[tool.Name] = tool;
    }

    /// <summary>
    /// 도구 조회
    /// </summary>
    public IMcpTool? Tool(string name) =>
        _tools.GetValueOrDefault(name);

    /// <summary>
    /// 등록된 모든 도구
    /// </summary>
    public IReadOnlyList<IMcpTool> AllTools =>
        _tools.Values.OrderBy(t => t.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// 도구 실행
    /// </summary>
    public async Task<McpToolResult> ExecuteAsync(
        string toolName, IReadOnlyDictionary<string, object> parameters)
    {
        // An unknown name becomes a failed result instead of an exception, so a misspelled tool
        // call from the model returns an error it can read. Exceptions thrown by the tool itself
        // are not caught here and still reach the caller.
        if (!_tools.TryGetValue(toolName, out var tool))
        {
            return McpToolResult.Fail($"Tool not found: {toolName}");
        }
        return await tool.ExecuteAsync(parameters);
    }

    /// <summary>
    /// MCP JSON 스키마 형식 도구 정의 (AI 모델 호출용)
    /// </summary>
    public List<Dictionary<string, object?>> ToolDefinitions()
    {
        // AllTools is sorted by ordinal name, so the exported list has a stable order whatever the
        // registration order was.
        return AllTools.Select(tool =>
        {
            var props = new Dictionary<string, object?>();
            var required = new List<string>();

            // The order of properties and of the required list follows the tool's own dictionary
            // enumeration order.
            foreach (var (name, def) in tool.ParameterSchema)
            {
                var propDict = new Dictionary<string, object?>
                {
                    ["description"] = def.Description
                };

                switch (def.Type)
                {
                    case McpParamType.String:
                        propDict["type"] = "string";
                        break;
                    case McpParamType.Int:
                        propDict["type"] = "integer";
                        break;
                    case McpParamType.Bool:
                        propDict["type"] = "boolean";
                        break;
                    case McpParamType.StringArray:
                        propDict["type"] = "array";
                        propDict["items"] = new Dictionary<string, object?> { ["type"] = "string" };
                        break;
                    // Object parameters are declared as a flat map of string values, so the model
                    // is told to send only string-valued members.
                    case McpParamType.Object:
                        propDict["type"] = "object";
                        propDict["additionalProperties"] = new Dictionary<string, object?> { ["type"] = "string" };
                        break;
                }

                props[name] = propDict;

                // A tool with no required parameters still exports an empty "required" array, not
                // a missing key.
                if (def.Required)
                {
                    required.Add(name);
                }
            }

            return new Dictionary<string, object?>
            {
                ["type"] = "function",
                ["function"] = new Dictionary<string, object?>
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = new Dictionary<string, object?>
                    {
                        ["type"] = "object",
                        ["properties"] = props,
                        ["required"] = required
                    }
                }
            };
        }).ToList();
    }
}
