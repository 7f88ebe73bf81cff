namespace Lanrera.Windows.Core;

/// <summary>What deleting one account's store files and attachments did.</summary>
public sealed class StoreDeleteOutcome
{
    /// <summary>No store file is left.</summary>
    public bool Success { get; init; }

    /// <summary>A store file or the attachments folder existed before the delete.</summary>
    public bool AnythingWasPresent { get; init; }

    public int FilesRemoved { get; init; }

    public long BytesRemoved { get; init; }

    public bool AttachmentsRemoved { get; init; }

    /// <summary>Kind of the last failure, when the delete failed.</summary>
    public string? Error { get; init; }

    /// <summary>Comma-separated names of the files that survived.</summary>
    public string? Survivors { get; init; }
}
