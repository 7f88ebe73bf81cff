/*
 * Stores the seven on/off permissions a workflow has over a mail account, serialized under
 * camelCase JSON names. Default, ReadOnly and Full build a fresh instance on every access, and
 * PresetName compares the current flags against them. Get, Set and AllPermissions share the same
 * property-name keys, so callers can work through the flags by string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로가 계정에서 할 수 있는 일.
/// </summary>
public sealed class WorkflowAccountPermissions
{
    /// <summary>
    /// Inbox reading starts out allowed. Drafting replies is the only other flag that starts true.
    /// </summary>
    [JsonPropertyName("canReadInbox")]
    public bool CanReadInbox { get; set; } = true;

    [JsonPropertyName("canReadSent")]
    public bool CanReadSent { get; set; }

    [JsonPropertyName("canReadArchive")]
    public bool CanReadArchive { get; set; }

    [JsonPropertyName("canDraftReply")]
    public bool CanDraftReply { get; set; } = true;

    [JsonPropertyName("canSendOnBehalf")]
    public bool CanSendOnBehalf { get; set; }

    [JsonPropertyName("canModifyLabels")]
    public bool CanModifyLabels { get; set; }

    [JsonPropertyName("canDeleteMail")]
    public bool CanDeleteMail { get; set; }

    /// <summary>
    /// Collects any JSON properties this class does not declare, so they are written back out when
    /// the object is serialized again.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }

    /// <summary>
    /// Each read builds a new object, so changing the returned instance never alters the preset
    /// itself.
    /// </summary>
    public static WorkflowAccountPermissions Default => new();

    /// <summary>
    /// Turns on all three read flags and turns off reply drafting. The send, label and delete flags
    /// keep their false defaults.
    /// </summary>
    public static WorkflowAccountPermissions ReadOnly => new()
    {
        CanReadInbox = true,
        CanReadSent = true,
        CanReadArchive = true,
        CanDraftReply = false
    };

    public static WorkflowAccountPermissions Full => new()
    {
        CanReadInbox = true,
        CanReadSent = true,
        CanReadArchive = true,
        CanDraftReply = true,
        CanSendOnBehalf = true,
        CanModifyLabels = true,
        CanDeleteMail = true
    };

    /// <summary>
    /// Returns the localized preset name when the flags match one of the presets, and null for a
    /// custom mix. The three presets differ from each other, so at most one can match. It is
    /// excluded from JSON because it is derived from the flags.
    /// </summary>
    [JsonIgnore]
    public string PresetName
    {
        get
        {
            if (SameAs(Default))
            {
                return AppCopy.L("wf.account.preset.default");
            }
            if (SameAs(ReadOnly))
            {
                return AppCopy.L("wf.account.preset.readOnly");
            }
            if (SameAs(Full))
            {
                return AppCopy.L("wf.account.preset.full");
            }
            return null;
        }
    }

    /// <summary>
    /// Compares only the seven flags and ignores Extra. A null argument gives false.
    /// </summary>
    public bool SameAs(WorkflowAccountPermissions other) =>
        other is not null
        && CanReadInbox == other.CanReadInbox
        && CanReadSent == other.CanReadSent
        && CanReadArchive == other.CanReadArchive
        && CanDraftReply == other.CanDraftReply
        && CanSendOnBehalf == other.CanSendOnBehalf
        && CanModifyLabels == other.CanModifyLabels
        && CanDeleteMail == other.CanDeleteMail;

    /// <summary>
    /// The keys are the exact, case-sensitive property names used in AllPermissions. Any other key
    /// reads as false.
    /// </summary>
    public bool Get(string key) => key switch
    {
        "CanReadInbox" => CanReadInbox,
        "CanReadSent" => CanReadSent,
        "CanReadArchive" => CanReadArchive,
        "CanDraftReply" => CanDraftReply,
        "CanSendOnBehalf" => CanSendOnBehalf,
        "CanModifyLabels" => CanModifyLabels,
        "CanDeleteMail" => CanDeleteMail,
        _ => false
    };

    /// <summary>
    /// An unknown key is ignored without any error, and nothing changes.
    /// </summary>
    public void Set(string key, bool value)
    {
        switch (key)
        {
            case "CanReadInbox":
                CanReadInbox = value;
                break;
            case "CanReadSent":
                CanReadSent = value;
                break;
            case "CanReadArchive":
                CanReadArchive = value;
                break;
            case "CanDraftReply":
                CanDraftReply = value;
                break;
            case "CanSendOnBehalf":
                CanSendOnBehalf = value;
                break;
            case "CanModifyLabels":
                CanModifyLabels = value;
                break;
            case "CanDeleteMail":
                CanDeleteMail = value;
                break;
        }
    }

    /// <summary>
    /// Lists the seven permissions in the same order as the properties. The labels and descriptions
    /// are looked up once, when this static field is first initialized. Each Key must match a case
    /// in Get and Set.
    /// </summary>
    public static readonly PermissionDescriptor[] AllPermissions =
    {
        new("CanReadInbox", AppCopy.L("wf.permission.canReadInbox.label"), "CrewIcon.Tray", AppCopy.L("wf.permission.canReadInbox.desc")),
        new("CanReadSent", AppCopy.L("wf.permission.canReadSent.label"), "CrewIcon.PaperPlane", AppCopy.L("wf.permission.canReadSent.desc")),
        new("CanReadArchive", AppCopy.L("wf.permission.canReadArchive.label"), "CrewIcon.Archive", AppCopy.L("wf.permission.canReadArchive.desc")),
        new("CanDraftReply", AppCopy.L("wf.permission.canDraftReply.label"), "CrewIcon.Pencil", AppCopy.L("wf.permission.canDraftReply.desc")),
        new("CanSendOnBehalf", AppCopy.L("wf.permission.canSendOnBehalf.label"), "CrewIcon.ArrowUpCircle", AppCopy.L("wf.permission.canSendOnBehalf.desc")),
        new("CanModifyLabels", AppCopy.L("wf.permission.canModifyLabels.label"), "CrewIcon.Tag", AppCopy.L("wf.permission.canModifyLabels.desc")),
        new("CanDeleteMail", AppCopy.L("wf.permission.canDeleteMail.label"), "CrewIcon.Trash", AppCopy.L("wf.permission.canDeleteMail.desc"))
    };

    public sealed record PermissionDescriptor(string Key, string Label, string IconKey, string Description);
}
