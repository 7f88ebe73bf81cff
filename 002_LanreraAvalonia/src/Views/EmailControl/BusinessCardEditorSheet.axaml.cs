using System;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class BusinessCardEditorSheet : UserControl
{
    private void OnFieldTextChanged(object? sender, EventArgs e)
    {
        QueueRender();
    }

    private void FocusNameBox()
    {
        NameBox.Focus();
    }

    /// <summary>Re-grab focus on the last text field after a sub-editor steals it, unless a crop session owns the keyboard.</summary>
    private void RefocusLastField()
    {
        // Bails while a crop session or image pick is active, so those sub-editors keep the
        // keyboard instead of having it pulled back to the text field.
        if (_cropper != null || _pickingImage) return;
        var last = _lastText;
        // A null or hidden last field is skipped, since focusing it would fail.
        if (last is null || !last.IsEffectivelyVisible) return;
        // A genuine change of destination wins: if the now-focused element is
        // another text field (the address box, say), step aside.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is TextBox) return;
        last.Focus();
    }
}
