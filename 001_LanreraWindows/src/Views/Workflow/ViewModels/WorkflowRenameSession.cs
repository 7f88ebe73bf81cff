namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// Inline rename of a workflow in the sidebar: a press on the name of the already selected row opens
/// the editor, the draft follows the text box, Enter commits through the caller's rename and Escape
/// or a change of selection drops the edit.
/// </summary>
public sealed class WorkflowRenameSession
{
    private string _original = string.Empty;

    public string? EditingId { get; private set; }

    public string Draft { get; set; } = string.Empty;

    public bool IsEditing(string id) => EditingId == id;

    /// <summary>Returns true when the press opened the editor (the row was already selected).</summary>
    public bool OnNamePress(string id, string? selectedId, int clickCount, string? name)
    {
        if (clickCount < 1 || id != selectedId || EditingId == id) return false;
        EditingId = id;
        _original = name ?? string.Empty;
        Draft = _original;
        return true;
    }

    /// <summary>An edit ends when another workflow becomes selected.</summary>
    public void FollowSelection(string? selectedId)
    {
        if (EditingId != null && EditingId != selectedId) Cancel();
    }

    public RenameOutcome Commit(Func<string, bool> rename)
    {
        if (EditingId == null) return RenameOutcome.NotEditing;
        var name = Draft.Trim();
        var outcome = name.Length == 0 || name == _original.Trim()
            ? RenameOutcome.Skipped
            : rename(name) ? RenameOutcome.Saved : RenameOutcome.Rejected;
        Cancel();
        return outcome;
    }

    public void Cancel()
    {
        EditingId = null;
        Draft = string.Empty;
        _original = string.Empty;
    }
}
