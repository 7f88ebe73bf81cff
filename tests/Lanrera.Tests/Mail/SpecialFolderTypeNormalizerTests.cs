/*
 * Checks that special-folder names are trimmed and lose a [Gmail]/ prefix in any case and any
 * backslashes, and are otherwise left unchanged.
 */
using Lanrera.Windows.Utilities;
using Xunit;

namespace Lanrera.Tests;

public class SpecialFolderTypeNormalizerTests
{
    [Theory]
    [InlineData("  [GMAIL]/Sent ", "Sent")]
    [InlineData(@"\\[Gmail]\\\Trash", "Trash")]
    [InlineData("Inbox", "Inbox")]
    public void Normalize_strips_the_gmail_prefix_and_backslashes(string raw, string expected)
    {
        Assert.Equal(expected, SpecialFolderTypeNormalizer.Normalize(raw));
    }
}
