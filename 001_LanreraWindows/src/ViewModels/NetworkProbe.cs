/*
 * A process-wide holder for one network reachability implementation that forwards its queries and
 * change notifications.
 */
using System;

namespace Lanrera.Windows.ViewModels
{
    public static class NetworkProbe
    {
        private static INetworkProbe? _impl;
        private static readonly object _gate = new();

        public static event Action? Changed;

        /// <summary>구현체 1회 등록. 재등록 무시.</summary>
        public static void Use(INetworkProbe impl)
        {
            lock (_gate)
            {
                // Only the first registration is kept; later calls return before subscribing, so
                // Changed is never forwarded twice.
                if (_impl != null) return;
                _impl = impl;
            }
            impl.Changed += () => Changed?.Invoke();
        }

        /// <summary>미등록 시 Unknown.</summary>
        public static NetworkReach Query() => _impl?.Query() ?? NetworkReach.Unknown;

        /// <summary>구현체 등록 여부.</summary>
        public static bool HasImpl => _impl != null;
    }
}
