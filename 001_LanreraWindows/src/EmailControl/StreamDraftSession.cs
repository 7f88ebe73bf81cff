namespace Lanrera.Windows.EmailControl;

/// <summary>
/// Ephemeral per-stream draft session that defers on-disk persistence until the user explicitly
/// confirms. Switching inbox streams discards pending edits; an explicit confirm writes them.
/// </summary>
public sealed class StreamDraftSession
{
    private readonly HashSet<string> _originalMembers;
    private readonly HashSet<string> _pendingMembers;

    /// <summary>ThreadId of the stream head that owns this session.</summary>
    public string RootID { get; }

    /// <param name="rootID">The head message's ThreadId (the stream identifier).</param>
    /// <param name="originalMembers">Members stored on disk at session start. Never mutated externally.</param>
    public StreamDraftSession(string rootID, IEnumerable<string> originalMembers)
    {
        RootID = rootID;
        // Duplicates are collapsed once, and the original and pending sets are separate copies, so
        // edits to pending never change the baseline used by IsDirty.
        var originalSet = new HashSet<string>(originalMembers);
        _originalMembers = new HashSet<string>(originalSet);
        _pendingMembers  = new HashSet<string>(originalSet);
    }

    /// <summary>
    /// Members included in the current pending draft (live view, can differ from disk state).
    /// </summary>
    public IReadOnlyList<string> CurrentMembers => _pendingMembers.ToList();

    /// <summary>
    /// True when <see cref="CurrentMembers"/> differs from the members at session start.
    /// </summary>
    public bool IsDirty => !_pendingMembers.SetEquals(_originalMembers);

    /// <summary>Adds members to the pending draft session. Disk state is unchanged until confirmed.</summary>
    public void Add(IEnumerable<string> memberIDs)
    {
        foreach (var id in memberIDs)
            _pendingMembers.Add(id);

        // The session never ends up with no members: when the set is empty, the root is added
        // back.
        if (_pendingMembers.Count == 0)
            _pendingMembers.Add(RootID);
    }

    /// <summary>Removes a member from the pending draft session. Disk state is unchanged until confirmed.</summary>
    /// <remarks>If the last member is removed, the root falls back into the set automatically.</remarks>
    public void Remove(string memberID)
    {
        _pendingMembers.Remove(memberID);

        // Removing the last member, including the root itself, puts the root back, so the count is
        // always at least one after Remove.
        if (_pendingMembers.Count == 0)
            _pendingMembers.Add(RootID);
    }

    /// <summary>
    /// Current pending members for explicit-confirm persistence. Use this when the user confirms, not
    /// on every change — draft changes don't touch disk. Falls back to root if pending is empty.
    /// </summary>
    public IReadOnlyList<string> PersistedMembers => _pendingMembers.Count == 0
        ? new List<string> { RootID }
        : _pendingMembers.ToList();
}
