/*
 * Selects between a detailed and a compact style for header details.
 */
namespace Lanrera.Avalonia.Views.EmailControl;

public enum HeaderDetailsStyle
{
    Detail,

    Compact,
}
