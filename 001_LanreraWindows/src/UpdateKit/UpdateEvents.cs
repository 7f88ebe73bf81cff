/*
 * Records published on the bus by the update gate and the update checks. The gate treats outcome
 * records such as UpdateFound as the end of a run.
 */
using Lanrera.Windows.Core;

namespace Lanrera.Windows.UpdateKit;

public abstract record UpdateEvent : AppEvent;

public sealed record UpdateGateEnqueued(string Source) : UpdateEvent;
public sealed record UpdateGateStarted(string Source) : UpdateEvent;
public sealed record UpdateGateSkipped(string Source, string Reason) : UpdateEvent;
public sealed record UpdateGateEnded(string Source, string Event) : UpdateEvent;
public sealed record UpdateFound(string Version) : UpdateEvent;
