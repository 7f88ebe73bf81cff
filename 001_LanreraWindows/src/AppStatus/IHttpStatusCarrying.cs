/*
 * An HTTP status code an object can report; it is nullable.
 */
namespace Lanrera.Windows.AppStatus;

public interface IHttpStatusCarrying
{
    int? HttpStatusCode { get; }
}
