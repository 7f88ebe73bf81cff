/*
 * Immutable value carrying a card's id, display texts, flags and accent color hex.
 */
using System;

namespace Lanrera.Windows.Views.EmailControl;

public sealed record BusinessCardRow(Guid Id, string Name, string Subtitle, bool IsCompany, bool IsDefault, string AccentColorHex);
