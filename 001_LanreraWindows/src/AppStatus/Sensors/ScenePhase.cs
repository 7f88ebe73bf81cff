/*
 * Lifecycle phases: active, inactive and background, with Active at 0.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

public enum ScenePhase
{
    Active,
    Inactive,
    Background,
}
