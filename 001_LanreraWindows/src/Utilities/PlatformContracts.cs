namespace Lanrera.Windows.Utilities;

// Platform services this assembly calls and the app (002 Platform) implements per OS.

/// <summary>The machine model name (telemetry device model).</summary>
public interface IMachineInfo
{
    /// <summary>The model id, or an empty string when it cannot be read.</summary>
    string ModelOrEmpty();
}

/// <summary>
/// Encrypts secrets at rest with a key the OS keeps for this user. The purpose variants bind the
/// blob to a purpose string, so a blob made for one purpose does not open for another.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);
    bool TryUnprotect(byte[] blob, out byte[]? plaintext);
    byte[] Protect(byte[] plaintext, string purpose);
    bool TryUnprotect(byte[] blob, string purpose, out byte[]? plaintext);

    /// <summary>Deletes the stored key, so nothing sealed before can be opened again. False when it failed.</summary>
    bool ForgetStoredKey();
}

/// <summary>Moves a file or folder to the OS trash.</summary>
public interface IFileTrash
{
    void MoveToTrash(string path);
}

/// <summary>Shows a file in the OS file manager; false when it could not.</summary>
public interface IFileReveal
{
    bool Reveal(string path);
}

/// <summary>Removes the leftover socket file of a named pipe a crashed instance left behind.</summary>
public interface IStalePipeCleaner
{
    /// <summary>True when a stale object was removed (the pipe can be created again).</summary>
    bool TryRemoveStale(string pipeName);
}

/// <summary>Registers this app as the handler of its URL scheme (deep links) with the OS.</summary>
public interface IUrlSchemeRegistrar
{
    void Register(string scheme, string executablePath);

    /// <summary>Takes the scheme for this process while a sign-in flow runs.</summary>
    void ClaimForFlow(string scheme);

    /// <summary>Gives the scheme back when the flow ended.</summary>
    void ReleaseAfterFlow(string scheme);

    /// <summary>Passes a link no flow is waiting for to the app instance that owns the scheme; false when not handed.</summary>
    bool HandOffUnclaimed(string rawUrl);
}

/// <summary>Whether credential refreshes are failing, and their recovery.</summary>
public interface ICredentialHealthMonitor
{
    bool HasUnrecoveredError { get; }
    void MarkFailure(string email, Exception error);
    void MarkRecovered(string email);
}
