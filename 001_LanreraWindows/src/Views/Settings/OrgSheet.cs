/*
 * Identifies which organization settings sheet to present, with None as the empty choice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Views.Settings;

public enum OrgSheet
{
    None, Manage, Invite, SharedCreate, MyAddress, Convert,
}
