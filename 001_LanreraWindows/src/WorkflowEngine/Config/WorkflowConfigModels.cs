namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>데이터 시트 컬럼 정의. 행 셀은 <see cref="Id"/> 를 키로 갖는다.</summary>
public sealed class DataSheetColumn
{
    /// <summary>
    /// Each new column gets a fresh GUID. Row cells are keyed by this Id, so Name can change
    /// without losing a row's cells.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public DataSheetColumnType Type { get; set; } = DataSheetColumnType.Text;
    public bool IsRequired { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>Status 컬럼의 선택지. null 이면 기본 선택지를 쓴다.</summary>
    public List<string>? StatusOptions { get; set; }
    public double? Width { get; set; }
}

/// <summary>필터 노드의 규칙 한 줄: 필드 · 조건 · 값.</summary>
public sealed class FilterRule
{
    public FilterField Field { get; set; }
    public FilterCondition Condition { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool CaseSensitive { get; set; }
    /// <summary>
    /// Defaults to true, so a rule built without setting the flag takes part in filtering.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>데이터 시트 컬럼에 채울 값의 템플릿.</summary>
public sealed class DataSheetFieldMapping
{
    /// <summary>
    /// ColumnId is the key into the row cells; ColumnName is carried beside it.
    /// </summary>
    public string ColumnId { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string SourceTemplate { get; set; } = string.Empty;
}

public sealed class MailEditAction
{
    public MailEditActionType Type { get; set; }
}

public sealed class MailEditLabel
{
    public string Name { get; set; } = string.Empty;
}

public sealed class ApiHeader
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a header added without the flag is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

public sealed class ApiQueryParam
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, like the header flag.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

public sealed class ApiFormDataItem
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public ApiFormDataType Type { get; set; } = ApiFormDataType.Text;
    /// <summary>
    /// Entries default to plain text and enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>API 응답 JSON 경로를 워크플로 변수로 꺼내는 매핑.</summary>
public sealed class ApiResponseMapping
{
    public string VariableName { get; set; } = string.Empty;
    public string JsonPath { get; set; } = string.Empty;
    public ApiDataType DataType { get; set; } = ApiDataType.String;
}

public sealed class CrawlSelector
{
    public string Name { get; set; } = string.Empty;
    public string Selector { get; set; } = string.Empty;
}

public sealed class WebCrawlColumnMapping
{
}
