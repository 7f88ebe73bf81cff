/*
 * Binding port indices, the value kinds workflow data can carry, and backpressure kinds.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public static class WorkflowBindingPortIndex
{
    public const int MainInput = 0;
    /// <summary>
    /// Shares 0 with MainInput, so input and output indices are counted separately.
    /// </summary>
    public const int MainOutput = 0;
    public const int BindingPort = 1;
    public const int TopMainInput = 2;
}

public enum WorkflowDataValueKind
{
    String,
    Int,
    Double,
    Bool,
    Date,
    StringArray,
    IntArray,
    DictArray,
    Dictionary,
    JsonData,
    Null,
}

public enum BackpressureKind
{
    /// <summary>
    /// Numbering starts at 1, so an unset value of 0 matches no member.
    /// </summary>
    Unlimited = 1,
    Bounded = 2,
    OnCancel = 3,
}
