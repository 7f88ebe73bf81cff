using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>One column head in a <see cref="SheetView"/>.</summary>
public sealed record SheetColumnHead(
    string Id,
    string Name,
    string Glyph,
    string ColorHex,
    double Width,
    string SortGlyph,
    string Symbol = "",
    string SortSymbol = "",
    string SortedChevron = "",
    string ColorKey = "");

/// <summary>
/// One cell in a sheet row. <c>StatusOptions</c> holds the choices of a status cell; <c>Look</c>
/// selects the text treatment; <c>IsPlaceholder</c> marks unset optional fields.
/// </summary>
public sealed record SheetCell(
    string ColumnId,
    string Value,
    IReadOnlyList<string> StatusOptions,
    string ForegroundHex,
    SheetCellLook Look = SheetCellLook.Text,
    string DisplayText = "",
    bool IsPlaceholder = false,
    string? StatusColorHex = null,
    Uri? LinkTarget = null,
    string? StatusColorKey = null,
    string? ForegroundKey = null);

/// <summary>Mail-status badge shown in a row's MAIL column.</summary>
public sealed record SheetMailStatus(string Text, string Symbol, string ColorHex, string ColorKey = "");

/// <summary>Maintained-link state shown in a sheet row's FILE column: chain glyph + wording.</summary>
public sealed record ConnectedFileBadge(string Symbol, string Tooltip);

/// <summary>One prepared row of a <see cref="SheetView"/>.</summary>
public sealed record SheetRowView(
    string Id,
    IReadOnlyList<SheetCell> Cells,
    SheetMailStatus? MailStatus = null);
