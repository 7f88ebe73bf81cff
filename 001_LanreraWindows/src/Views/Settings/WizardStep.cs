using Lanrera.Windows.Core;
using Lanrera.Windows.Core.Diagnostics;
using Lanrera.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;
using Lanrera.Windows.Services;
using Lanrera.Windows.Views.Home;

namespace Lanrera.Windows.Views.Settings;

public enum WizardStep
{
    Chooser, MyDomain, Gmail, Other, HostedInput,
    DnsSetup, ManualServer, Working, Success, Error,
}
