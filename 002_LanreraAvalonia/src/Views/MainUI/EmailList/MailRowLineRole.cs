/*
 * Tags a mail row line by its role: Subject, Capsule, Snippet, Labels or Chip. None, the zero
 * default, marks a line with no role.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

public enum MailRowLineRole
{
    None,
    Subject,
    Capsule,
    Snippet,
    Labels,
    Chip,
}
