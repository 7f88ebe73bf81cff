namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Discriminated union for the four sides of a port line. Used by
/// LayoutGridTool.PortLineAnchor for exhaustive pattern matching on
/// the side.
/// </summary>
public abstract record WorkflowPortSide
{
    /// <summary>
    /// Left, Top and Bottom carry no data; only Right has a lane offset.
    /// </summary>
    public sealed record Left : WorkflowPortSide;
    public sealed record Right(double YOffset) : WorkflowPortSide;
    public sealed record Top : WorkflowPortSide;
    public sealed record Bottom : WorkflowPortSide;
}
