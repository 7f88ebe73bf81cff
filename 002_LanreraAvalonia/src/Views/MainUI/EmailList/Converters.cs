/*
 * Value converters and a text-trimming strategy that turn mail list rows and their surrounding
 * state into display values: time and date labels, subject parts, sender lines, localized text,
 * theme brushes, label chips and chevron icons. Most converters pass the bound row to shared
 * helpers (MailRowDisplay, MailActions, LanreraColorStore, Res) and only pick the slot, fallback
 * or resource key. Multi-value converters depend on the binding order of their values, usually the
 * row at index 0 and a host or flag after it. Every ConvertBack returns
 * BindingOperations.DoNothing, so two-way bindings never write back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

/// <summary>The time of day of a row's timestamp (rows sit under their date header).</summary>
public sealed class TimeOnlyConverter : IValueConverter
{
  /// <summary>
  /// Formats a DateTime with the 24-hour pattern HH:mm through EmailLocale.FormatApp, so a 14:05
  /// timestamp shows as "14:05"; null or any non-date value gives an empty string.
  /// </summary>
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) =>
    value is DateTime t ? EmailLocale.FormatApp( t, "HH:mm" ) : string.Empty;

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>The label of a date header: the long date and its weekday, in the app culture.</summary>
public sealed class SectionDateLabelConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    if( value is not DateTime d )
      return string.Empty;
    var c = EmailLocale.AppCulture;
    // Uses the app culture c for both parts, not the binding's culture argument; the long date is
    // followed by a space and the abbreviated weekday name from the "ddd" pattern.
    return EmailLocale.AppleLongDate( d, c ) + " " + d.ToString( "ddd", c );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>
/// Shows the title half of MailRowDisplay.SplitSubject; a non-string value reaches it as null.
/// </summary>
public sealed class SubjectTitleConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) =>
    MailRowDisplay.SplitSubject( value as string ).Title;

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>
/// Shows the snippet half of the same split, so title and snippet always come from one splitting
/// rule.
/// </summary>
public sealed class SubjectSnippetConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) =>
    MailRowDisplay.SplitSubject( value as string ).Snippet;

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

public sealed class ArchiveSectionCountConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // Accepts an int or a long count; null or any other type shows "0". The text uses
    // CurrentUICulture rather than the binding culture.
    var count = value switch
    {
      int i => i,
      long l => (int)l,
      _ => 0
    };
    return count.ToString( System.Globalization.CultureInfo.CurrentUICulture );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

public sealed class LocConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // The ConverterParameter wins over the bound value as the key, so parameter "a" with value "b"
    // looks up "a"; an empty key returns an empty string without calling the localizer.
    var key = ( parameter as string ) ?? ( value as string ) ?? string.Empty;
    return key.Length == 0 ? string.Empty : InsightLocalizer.L( key );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

public sealed class ApprovalButtonTextConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // The row's action button name is used when present; no row, no actions or an empty name falls
    // back to the localized "wf.proposal.accept" text.
    var label = MailActions.Of( value as IMailRow )?.ButtonName;
    return string.IsNullOrEmpty( label ) ? InsightLocalizer.L( "wf.proposal.accept" ) : label!;
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>
/// Binding order: values[0] is the row, values[1] an optional flag for showing recipients instead
/// of senders; a missing or non-bool flag counts as false.
/// </summary>
public sealed class SenderOrRecipientConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    if( values is null || values.Count < 1 )
      return string.Empty;

    if( values[0] is not IMailRow row )
      return string.Empty;

    bool showsRecipients = values.Count >= 2 && values[1] is bool b && b;
    return MailRowDisplay.SenderLine( row, showsRecipients ).Text ?? string.Empty;
  }
}

/// <summary>
/// Highlight keyword for the sender line: the active search keyword when the
/// sender line is the one carrying it, otherwise null.
/// </summary>
public sealed class SenderHighlightKeywordConverter : IMultiValueConverter
{
  /// <summary>
  /// Binding order: row, search keyword, showsRecipients flag. The flag goes to the same SenderLine
  /// call as in SenderOrRecipientConverter, so the highlight follows the text actually shown; a
  /// non-string keyword yields null.
  /// </summary>
  public object? Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    if( values is null || values.Count < 2 )
      return null;

    if( values[0] is not IMailRow row )
      return null;

    bool showsRecipients = values.Count >= 3 && values[2] is bool b && b;
    return MailRowDisplay.SenderLine( row, showsRecipients ).Highlight ? values[1] as string : null;
  }
}

public sealed class WeekdayColorConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // A non-date value gets the plain text brush; Gray is the fallback passed to Res.Brush for
    // each lookup here.
    if( value is not DateTime dt )
      return Res.Brush( "LanreraTextBrush", Brushes.Gray );

    string key;
    switch( dt.DayOfWeek )
    {
      case DayOfWeek.Sunday: key = "LanreraMailDateTextSunBrush"; break;
      case DayOfWeek.Monday: key = "LanreraMailDateTextMonBrush"; break;
      case DayOfWeek.Tuesday: key = "LanreraMailDateTextTueBrush"; break;
      case DayOfWeek.Wednesday: key = "LanreraMailDateTextWedBrush"; break;
      case DayOfWeek.Thursday: key = "LanreraMailDateTextThuBrush"; break;
      case DayOfWeek.Friday: key = "LanreraMailDateTextFriBrush"; break;
      // Saturday is the only named day left, so the default case carries it.
      default: key = "LanreraMailDateTextSatBrush"; break;
    }
    return Res.Brush( key, Brushes.Gray );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
    BindingOperations.DoNothing;
}

public sealed class WeekdayHoverBrushConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // A non-date value gets a transparent brush.
    if( value is not DateTime dt )
      return Brushes.Transparent;

    string key;
    switch( dt.DayOfWeek )
    {
      case DayOfWeek.Sunday: key = "LanreraMailDateHoverSunBrush"; break;
      case DayOfWeek.Monday: key = "LanreraMailDateHoverMonBrush"; break;
      case DayOfWeek.Tuesday: key = "LanreraMailDateHoverTueBrush"; break;
      case DayOfWeek.Wednesday: key = "LanreraMailDateHoverWedBrush"; break;
      case DayOfWeek.Thursday: key = "LanreraMailDateHoverThuBrush"; break;
      case DayOfWeek.Friday: key = "LanreraMailDateHoverFriBrush"; break;
      case DayOfWeek.Saturday: key = "LanreraMailDateHoverSatBrush"; break;
      // Only reached for DayOfWeek values outside the seven named days.
      default: key = "LanreraMailDateHoverSunBrush"; break;
    }
    // Unfound brush (mismatched stock theme) => leave the runtime transparent hover.
    return Res.Brush( key, null );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
    BindingOperations.DoNothing;
}

public sealed class UnreadDotBrushConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    // A null list, an empty list or a non-row first value leaves row null, so the color store is
    // asked with a null account.
    var row = values is { Count: > 0 } ? values[0] as IMailRow : null;
    var n = LanreraColorStore.Shared.UnreadDotColor( row?.AccountEmail );
    return Res.ArgbBrush( n );
  }
}

public sealed class LabelIconBrushConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    // Reads slot i as text; a missing slot, null or UnsetValue all become an empty string.
    string Value( int i ) => ( values is not null && i < values.Count && values[i] is { } o && o != AvaloniaProperty.UnsetValue ) ? ( o.ToString() ?? string.Empty ) : string.Empty;

    var account = Value( 0 );
    var labelId = Value( 1 );
    // Without both an account and a label id there is nothing to look up, so UnsetValue lets the
    // target keep its default.
    if( account.Length == 0 || labelId.Length == 0 )
      return AvaloniaProperty.UnsetValue;

    var c = LanreraColorStore.Shared.MailLabelColor( account, labelId );
    // A label with no stored color also returns UnsetValue instead of a brush.
    if( !c.HasValue )
      return AvaloniaProperty.UnsetValue;
    uint rgb = c.GetValueOrDefault();
    return Res.ArgbBrush( rgb );
  }
}

public sealed class ApprovalButtonBrushConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    // The fallback is resolved on every call: the theme accent brush, or a solid RGB (10, 132,
    // 255) brush when that resource is missing.
    var fallback = Res.Brush( "LanreraSemanticAccentBrush",
        new SolidColorBrush( Color.FromRgb( 10, 132, 255 ) ) );
    var hex = MailActions.Of( value as IMailRow )?.ButtonColorHex;
    // The hex comes from the row's actions; whenever it yields no color, the fallback brush is
    // returned.
    var c = LanreraColorStore.ColorFromHex( hex );
    return c.HasValue
        ? Res.ArgbBrush( c.GetValueOrDefault() )
        : fallback;
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

public sealed class ApprovalPendingConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    var p = MailActions.Of( value as IMailRow );
    // False for a non-row value or a row with no actions.
    return p is not null && p.IsApprovalPending;
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>
/// Lets a single-value converter run inside a multi-binding. Only values[0] reaches Inner; the
/// other values are not passed on, but a change in any of them still re-runs the binding.
/// </summary>
public sealed class RowValueConverter : IMultiValueConverter
{
  public IValueConverter? Inner { get; set; }

  public object? Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    // Returns null when no inner converter is set or the binding supplied no values.
    if( Inner is null || values.Count == 0 ) return null;
    return Inner.Convert( values[0], targetType, parameter, culture );
  }
}

public sealed class ApprovalCapsuleVisibleConverter : IMultiValueConverter
{
  /// <summary>
  /// A non-row first value reaches ShowsCapsule as null.
  /// </summary>
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture ) =>
      values.Count > 0 && MailApprovalCapsule.ShowsCapsule( values[0] as IMailRow );
}

public sealed class SelectionMembershipConverter : IMultiValueConverter
{
  /// <summary>
  /// Needs three values: the row at index 0 and the host at index 2, which answers whether the row
  /// is checked; index 1 is not read.
  /// </summary>
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture ) =>
      values is { Count: >= 3 }
          && values[0] is IMailRow row
          && values[2] is IMailCellHost host
          && host.IsMailChecked( row );
}

public sealed class ReadingSelectedConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    bool on = values is { Count: >= 3 }
        && values[0] is IMailRow row
        && values[2] is IMailCellHost host
        && host.IsReadingSelected( row );
    // Same slot layout as SelectionMembershipConverter, with the host deciding the reading
    // selection.
    return LayerValue( on, targetType );
  }

  /// <summary>
  /// Lets one converter drive either a bool property or a numeric one such as opacity: bool and
  /// bool? targets get the flag, any other target gets 1.0 or 0.0.
  /// </summary>
  internal static object LayerValue( bool on, Type targetType )
  {
    if( targetType == typeof( bool ) || targetType == typeof( bool? ) )
      return on;
    return on ? 1.0 : 0.0;
  }
}

public sealed class HoveredRowConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    // Same slot layout and output rule as ReadingSelectedConverter, with the host deciding the
    // hover state.
    bool on = values is { Count: >= 3 }
        && values[0] is IMailRow row
        && values[2] is IMailCellHost host
        && host.IsHoveredRow( row );
    return ReadingSelectedConverter.LayerValue( on, targetType );
  }
}

public sealed class SentTagVisibilityConverter : IMultiValueConverter
{
  public object Convert( IList<object?> values, Type targetType, object? parameter, CultureInfo culture )
  {
    // values[1] is the preference flag; the tag shows only when it is true and MailRowDisplay
    // counts the row as sent.
    if( values is not { Count: >= 2 } || values[0] is not IMailRow row )
      return false;
    bool sentLabelPrefs = values[1] is bool b && b;
    return sentLabelPrefs && MailRowDisplay.IsSent( row );
  }
}

public sealed class LabelChipsConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    if( value is not IEnumerable<string> labels )
      return new List<string>();
    // Keeps at most the first three labels in enumeration order; a non-sequence value gets a new
    // empty list.
    return labels.Take( 3 ).ToList();
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

public sealed class ArchiveChevronGeometryConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    bool isOpen = value is bool b && b;
    // An open section shows a down chevron; closed, null or non-bool shows a right chevron.
    return Res.Icon( isOpen ? "LanreraIcon.ChevronDown" : "LanreraIcon.ChevronRight" );
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}

/// <summary>
/// Trims from the middle, keeping head and tail — mail account addresses are long, differ
/// at the local part (before the @) and are often duplicated, so end-ellipsis is useless.
/// </summary>
public sealed class MiddleEllipsisTrimming : TextTrimming
{
  /// <summary>
  /// A single shared instance is enough because the trimming keeps no state between layouts.
  /// </summary>
  public static MiddleEllipsisTrimming Instance { get; } = new();

  private const string Ellipsis = "\u2026";

  /// <summary>
  /// Each collapse request gets a new properties object that carries the available width, run
  /// properties and flow direction.
  /// </summary>
  public override global::Avalonia.Media.TextFormatting.TextCollapsingProperties CreateCollapsingProperties( TextCollapsingCreateInfo createInfo ) =>
      new MiddleCharacterEllipsis( createInfo.Width, createInfo.TextRunProperties, createInfo.FlowDirection );

  private sealed class MiddleCharacterEllipsis : global::Avalonia.Media.TextFormatting.TextCollapsingProperties
  {
    private readonly global::Avalonia.Media.TextFormatting.TextRunProperties _props;
    private readonly global::Avalonia.Media.TextFormatting.TextLeadingPrefixCharacterEllipsis _symbolSource;

    internal MiddleCharacterEllipsis( double width, global::Avalonia.Media.TextFormatting.TextRunProperties props, FlowDirection flowDirection )
    {
      Width = width;
      FlowDirection = flowDirection;
      _props = props;
      // This ellipsis object only supplies the ellipsis text run, styled with the same run
      // properties, for Symbol.
      _symbolSource = new global::Avalonia.Media.TextFormatting.TextLeadingPrefixCharacterEllipsis( Ellipsis, 0, width, props, flowDirection );
    }

    public override double Width { get; }

    public override global::Avalonia.Media.TextFormatting.TextRun Symbol => _symbolSource.Symbol;

    public override FlowDirection FlowDirection { get; }

    public override global::Avalonia.Media.TextFormatting.TextRun[]? Collapse( global::Avalonia.Media.TextFormatting.TextLine textLine )
    {
      // Returning null leaves a line that already fits untouched.
      if( textLine.WidthIncludingTrailingWhitespace <= Width )
        return null;

      double symbolWidth = Symbol is global::Avalonia.Media.TextFormatting.DrawableTextRun d ? d.Size.Width : 0;
      // tailBudget bounds the head kept before the ellipsis to half of what remains after the
      // ellipsis, leaving the rest for the tail; width 200 with a 10-wide ellipsis gives 95.
      double tailBudget = System.Math.Max( 0, ( Width - symbolWidth ) / 2 );

      int first = textLine.FirstTextSourceIndex;
      double startX = textLine.GetDistanceFromCharacterHit( new global::Avalonia.Media.CharacterHit( first, 0 ) );
      // Binary search for the longest prefix length whose width from the line start stays within
      // the budget; hi starts at the line length.
      int lo = 0, hi = System.Math.Max( 0, textLine.Length );
      while( lo < hi )
      {
        // Rounding mid up keeps the loop moving when lo = mid; with lo 4 and hi 5, mid is 5 and
        // the loop ends with lo 5 or hi 4.
        int mid = ( lo + hi + 1 ) / 2;
        double dist = textLine.GetDistanceFromCharacterHit( new global::Avalonia.Media.CharacterHit( first + mid, 0 ) ) - startX;
        if( dist <= tailBudget ) lo = mid; else hi = mid - 1;
      }

      // lo becomes the prefix length, so the line keeps that many leading characters, then the
      // ellipsis, then as much trailing text as fits in Width.
      return new global::Avalonia.Media.TextFormatting.TextLeadingPrefixCharacterEllipsis( Ellipsis, lo, Width, _props, FlowDirection ).Collapse( textLine );
    }
  }
}

public sealed class MailboxChipConverter : IValueConverter
{
  public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
  {
    if( value is not IMailRow row )
      return string.Empty;

    // Matches the folder role case-insensitively by substring, checked in a fixed order, so a role
    // containing both "draft" and "sent" shows as draft.
    var folderRole = ( row.FolderRole ?? string.Empty ).ToLowerInvariant();
    var special =
        folderRole.Contains( "draft" ) ? "draft" :
        folderRole.Contains( "trash" ) ? "trash" :
        folderRole.Contains( "spam" ) ? "spam" :
        folderRole.Contains( "sent" ) ? "sent" : null;
    if( special != null )
      return NavigatorViewModel.InboxTypeDisplayName( special );

    // Archived rows are only labeled after the special folders have been ruled out.
    if( row.IsArchived )
      return NavigatorViewModel.InboxTypeDisplayName( "archive" );

    // InboxType is a comma list; "INBOX, important" splits into "INBOX" and "important", and the
    // later checks ignore case.
    var labels = ( row.InboxType ?? string.Empty ).Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries );

    bool Has( string l ) => labels.Any( x => string.Equals( x, l, StringComparison.OrdinalIgnoreCase ) );

    // Checked in priority order: sent, draft, inbox or received, then important. The example above
    // shows as received, and a row matching none gets an empty chip.
    if( Has( "sent" ) ) return NavigatorViewModel.InboxTypeDisplayName( "sent" );
    if( Has( "draft" ) ) return NavigatorViewModel.InboxTypeDisplayName( "draft" );
    if( Has( "inbox" ) || Has( "received" ) ) return NavigatorViewModel.InboxTypeDisplayName( "received" );
    if( Has( "important" ) ) return NavigatorViewModel.InboxTypeDisplayName( "important" );
    return string.Empty;
  }

  public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
      BindingOperations.DoNothing;
}
