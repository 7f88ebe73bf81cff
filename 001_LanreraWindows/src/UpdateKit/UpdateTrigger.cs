/*
 * Describes why an update check was requested, as a value type holding a Kind and, for Custom, a
 * free-form string. Static properties build each kind, Description gives its log name, and the
 * internal flags derive gating rules from the kind alone.
 */
using System;

namespace Lanrera.Windows.UpdateKit;

/// <summary>
/// Why an update check is wanted, plus the rules that follow from it.
/// </summary>
public readonly struct UpdateTrigger : IEquatable<UpdateTrigger>
{
	/// <summary>
	/// Because OnLaunch is the first member, default(UpdateTrigger) is an OnLaunch trigger.
	/// </summary>
	public enum Kind { OnLaunch, Active, Timer, Menu, Retry, Network, Custom }

	public Kind Type { get; }
	public string? CustomValue { get; }

	private UpdateTrigger(Kind type, string? customValue = null)
	{
		Type = type;
		CustomValue = customValue;
	}

	public static UpdateTrigger OnLaunch => new(Kind.OnLaunch);
	public static UpdateTrigger Active => new(Kind.Active);
	public static UpdateTrigger Timer => new(Kind.Timer);
	public static UpdateTrigger Menu => new(Kind.Menu);
	public static UpdateTrigger Retry => new(Kind.Retry);
	public static UpdateTrigger Network => new(Kind.Network);
	public static UpdateTrigger Custom(string value) => new(Kind.Custom, value);

	/// <summary>
	/// Custom includes its value, so Custom("x") reads custom(x) and a null value gives custom().
	/// </summary>
	public string Description => Type switch
	{
		Kind.OnLaunch => "onLaunch",
		Kind.Active => "active",
		Kind.Timer => "timer",
		Kind.Menu => "menu",
		Kind.Retry => "retry",
		Kind.Network => "network",
		Kind.Custom => "custom(" + CustomValue + ")",
		_ => "unknown"
	};

	public override string ToString() => Description;

	// ── Kind behaviors ─────────────────────────────────────────────────────

	internal bool IsInteractive => Type is Kind.Menu or Kind.Retry;
	/// <summary>
	/// Retry and all non-interactive kinds need the network and a ready session; only Menu is
	/// exempt.
	/// </summary>
	internal bool RequiresNetwork => Type == Kind.Retry || !IsInteractive;
	internal bool RequiresSessionReady => Type == Kind.Retry || !IsInteractive;
	internal bool RequiresForeground => IsInteractive;
	/// <summary>
	/// Only non-interactive kinds other than OnLaunch are throttled: Active, Timer, Network and
	/// Custom.
	/// </summary>
	internal bool RespectsMinInterval => Type is not (Kind.OnLaunch or Kind.Retry) && !IsInteractive;
	/// <summary>
	/// Retry is already interactive, so this always equals IsInteractive.
	/// </summary>
	internal bool AllowsDuplicates => Type == Kind.Retry || IsInteractive;

	// ── equality / hash (value type) ───────────────────────────────────────

	public bool Equals(UpdateTrigger other)
	{
		if (Type != other.Type) return false;
		// CustomValue is compared only for Custom, so two Menu triggers are equal whatever it
		// holds.
		return Type != Kind.Custom || CustomValue == other.CustomValue;
	}

	public override bool Equals(object? obj) => obj is UpdateTrigger t && Equals(t);

	/// <summary>
	/// Hashes CustomValue only for Custom, matching Equals.
	/// </summary>
	public override int GetHashCode()
		=> HashCode.Combine(Type, Type == Kind.Custom ? CustomValue : null);

	public static bool operator ==(UpdateTrigger a, UpdateTrigger b) => a.Equals(b);
	public static bool operator !=(UpdateTrigger a, UpdateTrigger b) => !a.Equals(b);
}
