/*
 * Enumerates the pages of a mail setup wizard, from the chooser through server or DNS input to
 * working, success or error.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Views.Settings;

public enum WizardStep
{
    Chooser, MyDomain, Gmail, Other, HostedInput,
    DnsSetup, ManualServer, Working, Success, Error,
}
