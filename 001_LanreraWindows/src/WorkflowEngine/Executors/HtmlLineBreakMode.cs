/*
 * Choices for handling HTML line breaks, ranging from none to native.
 */
namespace Lanrera.Windows.WorkflowEngine.Executors;

internal enum HtmlLineBreakMode
{
    None,
    BrAndParagraph,
    BrAndBlockTags,
    Native,
}
