using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// DI handle for MVVM. Main window sets it before transitions run.
/// </summary>
public static class AppServices
{
    /// <summary>Invoked when the DI provider is unresolvable (contract 17-c guard). Set by
    /// the presentation layer (AppRuntime) to surface it to the user; Core stays UI-free, so this
    /// hook is the seam.</summary>
    public static Action? OnMissing { get; set; }

    public static IServiceProvider? Provider { get; private set; }

    /// <summary>
    /// Replaces any earlier provider. No check against setting it twice.
    /// </summary>
    public static void Use(IServiceProvider provider) => Provider = provider;

    /// <summary>Optional service. Null + raises <see cref="OnMissing"/> when provider unset.</summary>
    public static T? Get<T>() where T : class
    {
        // Raises OnMissing only for an unset provider. A resolution exception below returns null
        // without raising it.
        if (Provider is null)
        {
            OnMissing?.Invoke();
            return null;
        }
        try
        {
            return Provider.GetService(typeof(T)) as T;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Requires registration (AddSingleton/AddTransient). No implicit creation.</summary>
    public static T Require<T>()
    {
        // Throws when there is no provider. GetRequiredService also throws for an unregistered
        // type.
        var provider = Provider
            ?? throw new InvalidOperationException(
                $"DI 해석기가 아직 없다 — {typeof(T).Name} 을(를) 꺼낼 수 없다 (부트 이전이거나 이미 종료됨).");
        return provider.GetRequiredService<T>();
    }

    /// <summary>The shared DI provider itself — for hosts/factories that must resolve by runtime
    /// type or build scopes, which the generic accessors above do not expose. Presentation only.</summary>
    public static IServiceProvider RequireProvider() =>
        Provider ?? throw new InvalidOperationException(
            "DI 해석기가 아직 없다 (부트 이전이거나 이미 종료됨).");
}
