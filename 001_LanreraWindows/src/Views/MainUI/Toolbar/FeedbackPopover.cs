using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.Toolbar;

/// <summary>
/// What the popover hands the view model: the four things the user wrote, where a reply
/// should go, and whether the user has confirmed sending.
/// </summary>
public sealed record FeedbackInput(
    string Summary,
    string QuickWins,
    string LongTerm,
    string Notes,
    string ReplyTo,
    bool Confirmed = false);

/// <summary>
/// A message shown to the user after a feedback attempt, and whether the attempt succeeded.
/// </summary>
public sealed record FeedbackNotice(string Title, string Message, bool IsSuccess);

/// <summary>
/// A diagnostic file attached to feedback: its display name and a handle that opens it as a stream.
/// </summary>
public sealed record FeedbackFile(string Name, Func<Task<Stream>> Open);
