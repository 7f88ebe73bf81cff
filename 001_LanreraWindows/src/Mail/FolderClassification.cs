namespace Lanrera.Windows.Mail;

/// <summary>
/// The folder roles a stored sync state names (the same tokens FolderRoleMapper gives).
/// </summary>
public static class FolderClassification
{
    public static class FolderRoles
    {
        public const string AllMail = "all_mail";
        public const string Inbox = "inbox";
    }

    /// <summary>Whether a stored folder role is the All Mail archive.</summary>
    public static bool IsAllMail(string role) =>
        string.Equals(role?.Trim(), FolderRoles.AllMail, System.StringComparison.OrdinalIgnoreCase);
}
