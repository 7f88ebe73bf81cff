namespace Lanrera.Windows.Views.Settings;

/// <param name="InviteId">Server invite id of the pending request.</param>
/// <param name="Email">Email of the pending request.</param>
public sealed record OrgPendingInviteRow(string InviteId, string Email);

/// <param name="Email">Full shared mailbox address in the org domain.</param>
/// <param name="Localpart">Local part of the shared mailbox address.</param>
/// <param name="PasswordChangePending">When true, the new password has not been confirmed yet.</param>
public sealed record OrgSharedAddressRow(string Email, string Localpart, bool PasswordChangePending = false);

/// <param name="InviteId">Server invite id of the invitation.</param>
/// <param name="FromText">Who invited (email or name).</param>
public sealed record OrgMyInviteRow(string InviteId, string FromText);

/// <summary>Member row of the org.</summary>
/// <param name="Initial">Initial shown for the member.</param>
/// <param name="Email">Member's email address.</param>
/// <param name="Role">Current role of the member.</param>
public sealed record OrgManageMemberRow(string Initial, string Email, string Role);
