/*
 * Holds no state; constructing and disposing an instance both do nothing.
 */
using System;

namespace Lanrera.Windows.Observability;

public sealed class SystemMetricsService : IDisposable
{
    public SystemMetricsService() { }

    public void Dispose() { }
}
