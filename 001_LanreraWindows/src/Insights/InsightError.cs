using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

/// <summary>인사이트 계산 오류 — 종류(Kind)와 관련 섹션 유형.</summary>
public sealed class InsightError : Exception
{
    public enum ErrorKind
    {
        /// <summary>이 계산기가 맡지 않는 섹션 유형.</summary>
        NotImplemented,
        /// <summary>문서를 담을 계정 저장소가 없다.</summary>
        ContainerUnavailable,
        /// <summary>섹션 데이터를 JSON 으로 만들지 못했다.</summary>
        JsonEncodingFailed,
    }

    public ErrorKind Kind { get; }

    public InsightSectionType? SectionType { get; }

    private InsightError(ErrorKind kind, InsightSectionType? sectionType, string message)
        : base(message)
    {
        Kind = kind;
        SectionType = sectionType;
    }

    public static InsightError NotImplemented(InsightSectionType type)
        => new(ErrorKind.NotImplemented, type, $"Insight section '{type}' is not computed here.");

    public static InsightError ContainerUnavailable()
        => new(ErrorKind.ContainerUnavailable, null, "No account store is available for the insight document.");

    public static InsightError JsonEncodingFailed()
        => new(ErrorKind.JsonEncodingFailed, null, "Insight section data could not be encoded as JSON.");
}
