using System.Text.Json.Serialization;

namespace Lanrera.Windows.Core;

/// <summary>One entry of the pending-delete marker: what kind of store ("mail" / "workflow") and whose account key.</summary>
internal sealed record PendingDeleteEntry(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("key")] string Key);
