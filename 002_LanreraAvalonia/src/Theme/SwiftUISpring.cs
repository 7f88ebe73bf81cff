using System;
using Avalonia.Animation.Easings;

namespace Lanrera.Avalonia.Theme;

/// <summary>
/// SwiftUI spring() approximation as an Easing.
/// response = perceptual duration in seconds, dampingFraction = 0..1.
/// </summary>
public sealed class SwiftUISpring : Easing
{
    private double _response = 0.30;
    private double _dampingFraction = 0.85;
    private double _zetaOmega, _omegaD, _omega0;

    public SwiftUISpring() => Recompute();

    public SwiftUISpring(double response, double dampingFraction)
    {
        _response = response;
        _dampingFraction = dampingFraction;
        Recompute();
    }

    public double Response
    {
        get => _response;
        set { _response = value; Recompute(); }
    }

    public double DampingFraction
    {
        get => _dampingFraction;
        set { _dampingFraction = value; Recompute(); }
    }

    private void Recompute()
    {
        // A non-positive response falls back to 0.30 so omega0 stays finite.
        var response = _response > 0 ? _response : 0.30;
        // The lower bound keeps the decay rate positive and Settling finite. Values above 1 are
        // treated as critically damped.
        var zeta = Math.Clamp(_dampingFraction, 0.01, 1.0);
        // Example: response 0.3 gives omega0 = 2π / 0.3 ≈ 20.94 rad/s.
        _omega0 = 2.0 * Math.PI / response;
        _zetaOmega = zeta * _omega0;
        // Zero selects the critically damped branch in Value.
        _omegaD = zeta < 1.0 ? _omega0 * Math.Sqrt(1.0 - zeta * zeta) : 0;
        // generous settling estimate: enough e-foldings for <0.001 residue
        Settling = TimeSpan.FromSeconds(Math.Log(20000.0) / _zetaOmega * (zeta < 1.0 ? 1.0 : 1.2));
    }

    /// <summary>Total time until the spring has converged (~0.1%).</summary>
    public TimeSpan Settling { get; private set; }

    /// <summary>Spring value (0..~1.02) at time t = seconds elapsed.</summary>
    public double Value(double seconds)
    {
        if (seconds <= 0) return 0;
        // Snaps to exactly 1 at Settling, so callers cutting off there see no jump.
        if (seconds >= Settling.TotalSeconds) return 1;
        var env = Math.Exp(-_zetaOmega * seconds);
        if (_omegaD > 0)
            return 1.0 - env * (Math.Cos(_omegaD * seconds) + (_zetaOmega / _omegaD) * Math.Sin(_omegaD * seconds));
        return 1.0 - env * (1.0 + _omega0 * seconds);
    }

    public bool ClampOvershoot { get; set; }

    /// <summary>Easing contract: map normalized t (0..1) to normalized settle position.</summary>
    public override double Ease(double progress)
    {
        var t = Math.Clamp(progress, 0, 1) * Settling.TotalSeconds;
        var v = Value(t);
        // ClampOvershoot only affects Ease; Value still overshoots.
        return ClampOvershoot ? Math.Min(1.0, v) : v;
    }
}
