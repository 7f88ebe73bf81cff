using System.Linq;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// Frontend-neutral row for one <c>ChatAsk</c> request: a question card with
/// its step label, default answer, choices and optional free-text prompt,
/// labelled field lines or full saved text. Every field is plain text, and
/// the frontend adapts these into its own control tree.
/// </summary>
/// <param name="Id">The server's request id.</param>
/// <param name="Kind">The request kind.</param>
/// <param name="Question">The card's question line.</param>
/// <param name="StepText">The step chip text.</param>
/// <param name="DefaultValue">Echoed back when free text is submitted blank.</param>
/// <param name="Choices">The candidate rows, in order.</param>
/// <param name="Placeholder">The free-text prompt.</param>
/// <param name="CardLines">Non-empty ⇒ this is a labelled multi-line <i>fields card</i>
/// that shows <see cref="Question"/> as its headline over these rows.</param>
/// <param name="CardFullText">Set only on a <i>full-text card</i>: the card
/// shows the whole saved capture.</param>
/// <param name="CardFullLabel">The full-text card's label, used as its headline.</param>
public sealed record ChatAskRequestRow(
	string Id,
	string Kind,
	string Question,
	string StepText,
	string DefaultValue,
	System.Collections.Generic.IReadOnlyList<ChatAskChoiceRow> Choices,
	string Placeholder = "",
	System.Collections.Generic.IReadOnlyList<ChatCardLineRow>? CardLines = null,
	string? CardFullText = null,
	string CardFullLabel = "")
{
	/// <summary>
	/// True when the card carries labelled fields.
	/// </summary>
	public bool HasCardLines => CardLines is { Count: > 0 };

	/// <summary>
	/// True when the card is a full-text reader.
	/// </summary>
	public bool HasCardFullText => !string.IsNullOrEmpty(CardFullText);
}

/// <summary>
/// One labelled field of a multi-line fields card (see
/// <see cref="ChatAskRequestRow.CardLines"/>). A blank <see cref="Label"/>
/// renders the value as a continuation line.
/// </summary>
public sealed record ChatCardLineRow(string Label, string Value, bool IsWarning)
{
	/// <summary>
	/// True when the field has a label.
	/// </summary>
	public bool HasLabel => Label.Length > 0;
}

/// <summary>
/// Frontend-neutral row for an answered card's collapsed summary — the
/// question, the chosen id, the headline text and the offered choices, so
/// the frontend can render which choice was picked.
/// </summary>
/// <param name="Question">The card's question.</param>
/// <param name="SelectedId">The id of the choice the user tapped.</param>
/// <param name="HeadlineText">The full headline text.</param>
/// <param name="Choices">The full choice set, in the same order the card
/// rendered them.</param>
/// <param name="StepText">The card's step label.</param>
public sealed record ChatAskResultRow(
	string Question,
	string? SelectedId,
	string? HeadlineText,
	System.Collections.Generic.IReadOnlyList<ChatAskChoiceRow> Choices,
	string? StepText = null)
{
	/// <summary>
	/// Every offered choice as a frontend-neutral row, with
	/// <see cref="ChatAskResultChoiceRow.IsSelected"/> set on the one whose id
	/// matches <see cref="SelectedId"/>.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<ChatAskResultChoiceRow> ChoiceRows =>
		Choices.Select(c => new ChatAskResultChoiceRow(c.Label, c.Description, c.Icon, c.Id == SelectedId))
		       .ToList();
}

/// <summary>
/// Frontend-neutral row for a single choice on an answered card — <see cref="ChatAskResultRow.ChoiceRows"/>
/// carries one of these per offered choice. <see cref="IsSelected"/> is a
/// derived flag (<c>choice.Id == SelectedId</c>).
/// </summary>
public sealed record ChatAskResultChoiceRow(
	string Label,
	string? Description,
	string? Icon,
	bool IsSelected)
{
	/// <summary>
	/// True when the choice has an icon.
	/// </summary>
	public bool HasIcon => !string.IsNullOrEmpty(Icon);

	/// <summary>
	/// True when the choice has a description.
	/// </summary>
	public bool HasDescription => !string.IsNullOrEmpty(Description);
}
