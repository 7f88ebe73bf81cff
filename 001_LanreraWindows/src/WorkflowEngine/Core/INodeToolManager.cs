namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Node-scoped resource arbiter. All tools a node acquired through
/// <see cref="AcquireAsync"/> are released when the manager is disposed.
/// </summary>
public interface INodeToolManager : IAsyncDisposable
{
    /// <summary>
    /// Returns a handle to the node's tool, creating it on first use.
    /// </summary>
    ValueTask<IToolHandle> AcquireAsync(string toolName);

    /// <summary>
    /// Broadcasts cancellation to every open stream.
    /// </summary>
    ValueTask CancelAsync();

    /// <summary>
    /// Per-stream backpressure policy: a chatty backend stalls at this bound
    /// instead of flooding the channel or the heap.
    /// </summary>
    BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(4096);
}
