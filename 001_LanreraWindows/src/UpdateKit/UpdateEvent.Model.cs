/*
 * Sealed records deriving from UpdateEvent name each update outcome or stage, from no update
 * through download, extraction and install, with value equality on their fields.
 */
namespace Lanrera.Windows.UpdateKit;

/// <summary>
/// Reason defaults to "noUpdate" when the caller passes none.
/// </summary>
public sealed record UpdateNotFound(string Reason = "noUpdate") : UpdateEvent;

public sealed record UpdateDownloadCompleted(string Version) : UpdateEvent;

/// <summary>
/// Only Reason is required here and in UpdateAborted; Version and Error may be left null.
/// </summary>
public sealed record UpdateDownloadFailed(string Reason, string? Version = null, Exception? Error = null) : UpdateEvent;

public sealed record UpdateExtracting(string Version) : UpdateEvent;

public sealed record UpdateExtracted(string Version) : UpdateEvent;

public sealed record UpdateWillInstall(string Version) : UpdateEvent;

public sealed record UpdateReadyToInstall(string Version, bool CanInstallNow) : UpdateEvent;

public sealed record UpdateAborted(string Reason, string? Version = null, Exception? Error = null) : UpdateEvent;

public sealed record UpdateInstallSucceeded(string Version) : UpdateEvent;
