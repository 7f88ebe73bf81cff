namespace Lanrera.Windows.Views.MainUI.Compose;

/// <summary>
/// A single recipient chip shown in the To / CC / BCC field. When
/// <see cref="DisplayName"/> is non-empty it holds the short name for the
/// e-mail address; otherwise only the raw address is known.
/// </summary>
/// <remarks>
/// The "+N" overflow pill uses <see cref="IsMore"/> = true with a localized
/// <see cref="MoreLabel"/>.
/// </remarks>
public sealed record RecipientChipItem(string Email, string? DisplayName = null)
{
    /// <summary>True when <see cref="DisplayName"/> is present and non-empty.</summary>
    public bool HasDisplayName => !string.IsNullOrWhiteSpace(DisplayName);

    /// <summary>True for the synthetic "+N more" overflow chip.</summary>
    public bool IsMore { get; init; }

    /// <summary>Pre-composed label for the overflow pill, e.g. "+3 more".</summary>
    public string? MoreLabel { get; init; }

    /// <summary>
    /// Builds the overflow chip with an empty address, so HasDisplayName is false and the chip is
    /// told apart only by IsMore. The label carries hiddenCount, not the total number of
    /// recipients.
    /// </summary>
    public static RecipientChipItem More(int hiddenCount) =>
        new(string.Empty) { IsMore = true, MoreLabel = ComposeLoc.L("ec.recipient.andMore", hiddenCount) };
}
