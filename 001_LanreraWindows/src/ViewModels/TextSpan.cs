/*
 * Half-open text range: End is Start plus Length.
 */
namespace Lanrera.Windows.ViewModels;

public readonly record struct TextSpan(int Start, int Length)
{
    public int End => Start + Length;
}
