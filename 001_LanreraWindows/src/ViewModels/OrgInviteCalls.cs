/*
 * Bundles the four asynchronous organization-invite operations as delegates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Views;
using System;
using System.Threading.Tasks;

namespace Lanrera.Windows.ViewModels
{
    /// <summary>
    /// Each operation is passed in as a function, so it can be replaced on its own.
    /// </summary>
    internal sealed record OrgInviteCalls(
        Func<string, Task<OrgInvitePreview>> Preview,
        Func<string, Task<OrgInviteCodeResp>> SendCode,
        Func<string, string, Task<OrgAcceptResp>> Accept,
        Func<string, string, Task<OrgActionResp>> Decline);
}
