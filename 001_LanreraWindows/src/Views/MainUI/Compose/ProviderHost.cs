using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.Views.MainUI.Compose;

// Maps the selected mail provider to its IMAP / SMTP host names.
internal static class ProviderHost
{
    /// <summary>
    /// Both methods resolve the host pair from scratch on every call and return only one half of
    /// it.
    /// </summary>
    public static string Imap(string provider) => MailProviderPolicy.ResolveHosts(provider).ImapHost;

    public static string Smtp(string provider) => MailProviderPolicy.ResolveHosts(provider).SmtpHost;
}
