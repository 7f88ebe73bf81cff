/*
 * Records where a problem report was started: settings, an error banner or feedback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;

namespace Lanrera.Windows.Views.Settings;

public enum ProblemReportOrigin
{
    Settings,
    ErrorBanner,
    Feedback,
}
