/*
 * What made the app become active: a wake, or a scene-phase change.
 */
namespace Lanrera.Windows.Bootstrap;

public enum BecameActiveTrigger
{
    Wake,
    ScenePhase,
}
