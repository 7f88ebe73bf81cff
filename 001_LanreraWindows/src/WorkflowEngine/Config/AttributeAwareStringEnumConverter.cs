using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// enum 을 문자열로 직렬화하는 변환기 팩토리. 자체 <see cref="JsonConverterAttribute"/> 가 붙은 enum 은
/// 그 변환기에 맡기고, <c>WorkflowWireUnknownDrop</c> 이 다루는 형식은 그쪽 변환기를 우선 사용한다.
/// 정수 값 입력도 허용한다.
/// </summary>
public sealed class AttributeAwareStringEnumConverter : JsonConverterFactory
{
    private readonly JsonStringEnumConverter _inner;

    public AttributeAwareStringEnumConverter(JsonNamingPolicy? namingPolicy = null)
    {
        // allowIntegerValues lets numeric JSON values such as 2 bind to enum members as well as
        // names.
        _inner = new JsonStringEnumConverter(namingPolicy, allowIntegerValues: true);
    }

    /// <summary>
    /// An enum carrying its own JsonConverterAttribute is refused, so its attribute converter is
    /// used. WorkflowWireUnknownDrop types are accepted even when they are not enums.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
        => WorkflowWireUnknownDrop.Handles(typeToConvert)
           || (typeToConvert.IsEnum && typeToConvert.GetCustomAttribute<JsonConverterAttribute>(false) is null);

    /// <summary>
    /// The WorkflowWireUnknownDrop converter wins when it returns one. Only on null does the
    /// string-enum converter take over.
    /// </summary>
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => WorkflowWireUnknownDrop.Create(typeToConvert) ?? _inner.CreateConverter(typeToConvert, options);
}
