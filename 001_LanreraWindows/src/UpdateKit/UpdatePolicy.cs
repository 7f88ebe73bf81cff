using System;
using System.Collections.Generic;

namespace Lanrera.Windows.UpdateKit;

/// <summary>Policy knobs for <see cref="VelopackUpdateManager"/>.</summary>
public sealed class UpdatePolicy
{
	/// <summary>Minimum interval between background (scheduled/timer/network) auto checks. Default 4 hours.</summary>
	public TimeSpan MinBackgroundInterval { get; set; } = TimeSpan.FromHours(4);

	/// <summary>
	/// Allowlisted release channels. Default <c>[ "default" ]</c>.
	/// </summary>
	public HashSet<string> AllowedChannels { get; set; } = new(StringComparer.Ordinal) { "default" };

	/// <summary>
	/// Fraction of installations that should be offered updates (0.0–1.0).
	/// Default 1.0 (offer to all).
	/// </summary>
	public double RolloutFraction { get; set; } = 1.0;

	/// <summary>Optional explicit feed URL override (consumer-specific).</summary>
	public string? FeedUrlOverride { get; set; }

	/// <summary>When true, suppress background checks for the current session.</summary>
	public bool SuppressForSession { get; set; }
}
