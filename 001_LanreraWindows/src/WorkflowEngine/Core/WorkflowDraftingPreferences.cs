/*
 * Holds the user's drafting preferences, serialized under camelCase JSON names, and keeps any JSON
 * properties it does not declare in Extra. CreateDefault fills in three localized tone presets:
 * formal, friendly and concise. Only the formal preset is marked as the default. The language
 * stays "ko", and the signature style and custom templates stay empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 초안 작성 선호(어조 프리셋·사용자 템플릿·기본 언어·서명 방식).
/// </summary>
public sealed class WorkflowDraftingPreferences
{
    [JsonPropertyName("tonePresets")]
    public List<WorkflowTonePreset> TonePresets { get; set; } = new();

    [JsonPropertyName("customTemplates")]
    public List<WorkflowDraftTemplate> CustomTemplates { get; set; } = new();

    /// <summary>
    /// New or deserialized preferences that lack this property fall back to Korean.
    /// </summary>
    [JsonPropertyName("defaultLanguage")]
    public string DefaultLanguage { get; set; } = "ko";

    [JsonPropertyName("signatureStyle")]
    public string SignatureStyle { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }

    /// <summary>
    /// The collection initializer adds to the empty list the property already created. The localize
    /// function is called nine times with fixed keys, so it must return text for each one.
    /// </summary>
    public static WorkflowDraftingPreferences CreateDefault(Func<string, string> localize) => new()
    {
        TonePresets =
        {
            new WorkflowTonePreset
            {
                Name = localize("wf.tone.formal.name"),
                Description = localize("wf.tone.formal.desc"),
                ExampleText = localize("wf.tone.formal.example"),
                IsDefault = true
            },
            new WorkflowTonePreset
            {
                Name = localize("wf.tone.friendly.name"),
                Description = localize("wf.tone.friendly.desc"),
                ExampleText = localize("wf.tone.friendly.example")
            },
            new WorkflowTonePreset
            {
                Name = localize("wf.tone.concise.name"),
                Description = localize("wf.tone.concise.desc"),
                ExampleText = localize("wf.tone.concise.example")
            }
        }
    };
}
