/*
 * Id just returns Email, so the address serves as identifier.
 */
namespace Lanrera.Windows.AiProposal.Models;

/// <summary>Lightweight user reference.</summary>
public sealed record UserRef(string Email, string? DisplayName = null)
{
    public string Id => Email;
}
