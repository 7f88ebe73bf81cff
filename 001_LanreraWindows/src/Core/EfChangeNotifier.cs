/*
 * Exposes the event bus's email change batches as the notifier's observable stream.
 */
namespace Lanrera.Windows.Core;

public sealed class EfChangeNotifier : IChangeNotifier
{
    public EfChangeNotifier(EventBus bus)
    {
        EmailChangeBatches = bus.On<EmailChangeBatch>();
    }

    public IObservable<EmailChangeBatch> EmailChangeBatches { get; }
}
