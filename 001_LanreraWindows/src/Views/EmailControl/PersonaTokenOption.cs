/*
 * Immutable option pairing an id and insertable token with a display label, symbol and field flag.
 */
namespace Lanrera.Windows.Views.EmailControl;

public sealed record PersonaTokenOption(string Id, string Token, string Label, string Symbol, bool IsField);
