namespace Lanrera.Windows.Core;

/// <summary>
/// Runtime state that must be cleared when the user signs out or the account's stores are torn
/// down. Implementers register themselves with <see cref="RuntimeStateRegistry.Shared"/>.
/// </summary>
public interface ILogoutResettable
{
    /// <summary>Clears this object's per-account state for the given logout scope.</summary>
    void ResetForLogout(LogoutResetScope scope);

    /// <summary>
    /// Called before the account's stores are closed, so no work still in flight writes into them.
    /// Most state has nothing to stop and keeps this default.
    /// </summary>
    void PrepareForStoreTeardown() { }
}
