/*
 * Store categories used for gating; Other is 0, which is the default.
 */
namespace Lanrera.Windows.Data;

public enum GateStore
{
    Other,
    Email,
    User,
    Workflow,
}
