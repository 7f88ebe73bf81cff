using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.Tour;

/// <summary>How the tour card moves when the step changes.</summary>
public static class TourCardMotion
{
    /// <summary>
    /// Reduced motion moves at once; a step whose target moved slides on the ease-in-out curve;
    /// a step on the same target settles with the spring.
    /// </summary>
    public static TourStepMotion ForStepChange(bool cutoutMoved, bool reduceMotion)
    {
        if (reduceMotion) return TourStepMotion.None;
        return cutoutMoved ? TourStepMotion.EaseInOut : TourStepMotion.Spring;
    }
}
