/*
 * Where an error is shown: as a toast, overlay or modal, or not at all.
 */
namespace Lanrera.Windows.AppStatus.ErrorKit;

public enum ErrorUISurface
{
    Toast,
    Overlay,
    Modal,
    None,
}
