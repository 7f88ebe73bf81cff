/*
 * Models a value as one of eight nested record cases under one abstract base, serialized to JSON
 * through a custom converter.
 */
namespace Lanrera.Windows.Views.Workflow.Model;

using System.Collections.Generic;
using System.Text.Json.Serialization;

[JsonConverter(typeof(NodeOutcomeValueJsonConverter))]
public abstract record NodeOutcomeValue
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so code outside this type
    /// cannot add new cases.
    /// </summary>
    private NodeOutcomeValue() { }

    public sealed record Text(string Value) : NodeOutcomeValue;
    public sealed record StringList(IReadOnlyList<string> Values) : NodeOutcomeValue;
    /// <summary>
    /// Each list entry is its own dictionary, so one value can hold several separate key-value
    /// groups.
    /// </summary>
    public sealed record KeyValueList(IReadOnlyList<IReadOnlyDictionary<string, string>> Pairs) : NodeOutcomeValue;
    public sealed record Markdown(string Value) : NodeOutcomeValue;
    public sealed record DateISO(string Value) : NodeOutcomeValue;
    public sealed record Count(int Value) : NodeOutcomeValue;
    public sealed record Flag(bool Value) : NodeOutcomeValue;
    public sealed record LocalizedKey(string Key) : NodeOutcomeValue;
}
