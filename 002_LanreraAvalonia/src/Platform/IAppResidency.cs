/*
 * Platform contract that reports tray-icon use and a close-message key, and hooks up reopen and
 * URI-opening callbacks.
 */
using System;

namespace Lanrera.Avalonia.Platform;

public interface IAppResidency
{
    bool UsesTrayIcon { get; }
    string CloseMessageKey { get; }
    void AttachActivation(Action reopen, Action<string> openUri);
}
