namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Text.Json.Serialization;

/// <summary>
/// A complete workflow definition — what its author has designed, plus
/// the running counters and permissions the engine maintains.
/// </summary>
public sealed class WorkflowDefinition
{
    /// <summary>
    /// Each new instance gets a fresh GUID string. Deserialization overwrites it whenever the
    /// payload carries an id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Untitled Workflow";
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public List<WorkflowNode> Nodes { get; set; } = new();
    public List<WorkflowConnection> Connections { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The engine maintains these counters, and nothing in this class keeps them consistent, for
    /// example SuccessCount plus FailureCount against ExecutionCount.
    /// </summary>
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public DateTime? LastScheduledRunAt { get; set; }

    /// <summary>
    /// Origin of the workflow. Tutorial-sandbox workflows carry
    /// <see cref="CreatedViaTutorial"/> and opt out of every server
    /// label gate — access rights, approval rights, and the
    /// create/save/enable/duplicate restrictions — because they
    /// exist only on this device (DS README §1.2.2/§1.5, §2.11).
    /// </summary>
    public string? CreatedVia { get; set; }

    /// <summary>
    /// True when the workflow is a local-only tutorial sandbox
    /// (<see cref="CreatedViaTutorial"/>) — the one origin that
    /// opts out of the server label gates.
    /// </summary>
    public static bool IsLocalOnly(WorkflowDefinition? def) =>
        def?.CreatedVia == CreatedViaTutorial;

    /// <summary>
    /// Canonical name of a workflow: the trimmed input, or null when
    /// the input is null, empty or only whitespace.
    /// </summary>
    public static string? NormalizeName(string? raw)
    {
        // Trim runs before the emptiness test, so "   " normalises to null rather than "".
        var trimmed = raw?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// The comparison in IsLocalOnly is ordinal and case-sensitive, so only this exact lowercase
    /// value marks a sandbox. A null definition or null CreatedVia is never local-only.
    /// </summary>
    public const string CreatedViaTutorial = "tutorial";

    /// <summary>
    /// Per-action access rights, populated from the server's response on
    /// open/save/run endpoints.
    /// </summary>
    public WorkflowPermissions? Permissions { get; set; }

    /// <summary>
    /// Snake_case wire fields we don't otherwise model but the server sent
    /// — kept as a raw JSON object and echoed back on save, so a partial
    /// edit never strips account-label flags (not_ai_enabled,
    /// not_support_account, no_custom_email_tag, …) that the server's
    /// whole-array save would otherwise treat as cleared.
    /// </summary>
    public string? UnknownWireFieldsJson { get; set; }

    /// <summary>Not serialized — the device that actually owns this local
    /// copy of a server workflow (see Foundation/PairingEntry.cs).</summary>
    [JsonIgnore]
    public string? ServerUploadedDeviceId { get; set; }
}
