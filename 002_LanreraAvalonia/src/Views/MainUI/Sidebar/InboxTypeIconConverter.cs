/*
 * Maps a mailbox-type string to an icon Geometry. It searches the lowercased string for keywords
 * in a fixed order, then looks up the chosen key in the application resources.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// 받은편지함 행 타입 문자열 → 접두 아이콘 <see cref="Geometry"/>.
/// 이름에 포함된 키워드(영문·한글)로 판별하며, 일치하는 것이 없으면 폴더 아이콘.
/// </summary>
public sealed class InboxTypeIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-string input becomes empty, which matches no keyword and falls through to
        // the folder icon.
        string type = (value as string ?? string.Empty).ToLowerInvariant();

        string key;
        // The first matching branch wins, so order decides overlaps. For example, "All Sent"
        // contains "sent" and gets the paper plane before the "all" check is reached.
        if (type.Contains("sent") || type.Contains("보냄"))
        {
            key = "LanreraIcon.Nav.Paperplane";
        }

        else if (type.Contains("outbox") || type.Contains("보낼"))
        {
            key = "LanreraIcon.Nav.Tray";
        }

        else if (type.Contains("draft") || type.Contains("임시"))
        {
            key = "LanreraIcon.Nav.SquarePencil";
        }

        else if (type.Contains("trash") || type.Contains("bin") || type.Contains("삭제"))
        {
            key = "LanreraIcon.Nav.Trash";
        }

        else if (type.Contains("spam") || type.Contains("junk") || type.Contains("정크"))
        {
            key = "LanreraIcon.Nav.XmarkBin";
        }

        else if (type.Contains("archive") || type.Contains("아카이브") || type.Contains("보관"))
        {
            key = "LanreraIcon.Nav.Archivebox";
        }

        else if (type.Contains("important") || type.Contains("중요"))
        {
            key = "LanreraIcon.Nav.ExclamationCircle";
        }
        else if (type.Contains("remind") || type.Contains("snooze") || type.Contains("다시 알림"))
        {
            key = "LanreraIcon.ClockArrow";
        }

        else if (type.Contains("star") || type.Contains("flag"))
        {
            key = "LanreraIcon.Nav.Star";
        }

        else if (type.Contains("all") || type.Contains("전체"))
        {
            // Checked before the inbox keywords, so "All Inbox" yields the full tray rather than
            // the plain one.
            key = "LanreraIcon.Nav.TrayFull";
        }

        else if (type.Contains("received") || type.Contains("inbox") || type.Contains("받은"))
        {
            // Received and inbox rows share the Tray key with outbox rows.
            key = "LanreraIcon.Nav.Tray";
        }

        else
        {
            key = "LanreraIcon.Nav.Folder";
        }

        // Returns null when there is no application, no matching resource, or no Geometry under
        // that key.
        return SidebarResources.Find<Geometry>(key);
    }

    public object? ConvertBack(
        object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
