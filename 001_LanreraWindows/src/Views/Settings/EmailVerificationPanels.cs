using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.Settings;

/// <summary>One "this is the TXT record we need" block. Pure data: labels are
/// supplied already-localised by the caller.</summary>
public sealed record DnsRecordCard(string Type, string PurposeLabel, IReadOnlyList<DnsValueRow> Rows);

/// <summary>
/// One copyable value inside a DNS card. Thin view-model — the only reason this
/// is not a record is <see cref="IsCopied"/>, which gives each value its own
/// copy cue.
/// </summary>
public sealed partial class DnsValueRow : ObservableObject
{
    /// <summary>
    /// Both captions are fixed at construction, so a language change needs new rows; CopyLabel only
    /// picks between them and never reads the catalog itself.
    /// </summary>
    private readonly string _copyLabel;
    private readonly string _copiedLabel;

    /// <summary>
    /// Every row keeps its own pair of captions, so cards can differ in wording.
    /// </summary>
    public DnsValueRow(string label, string value, string copyLabel, string copiedLabel)
    {
        Label = label;
        Value = value;
        _copyLabel = copyLabel;
        _copiedLabel = copiedLabel;
    }

    /// <summary>
    /// Label and Value are get-only, so a changed DNS value means building a new row, which also
    /// starts with IsCopied false.
    /// </summary>
    public string Label { get; }
    public string Value { get; }

    /// <summary>
    /// The caption the copy button shows — flips between the two
    /// localised labels as <see cref="IsCopied"/> toggles.
    /// </summary>
    public string CopyLabel => IsCopied ? _copiedLabel : _copyLabel;

    /// <summary>
    /// True while this row shows that <see cref="Value"/> was copied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CopyLabel))]
    private bool _isCopied;
}
