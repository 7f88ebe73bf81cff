/*
 * Carries a contact's address, name and inbound/outbound counts into the detail page.
 */
namespace Lanrera.Windows.Views.Insights;

public sealed record ContactDetailNavArgs(string Email, string Name, int Inbound, int Outbound);
