/*
 * Exposes an observable stream of batched email change notifications.
 */
namespace Lanrera.Windows.Core;

public interface IChangeNotifier
{
    System.IObservable<EmailChangeBatch> EmailChangeBatches { get; }
}
