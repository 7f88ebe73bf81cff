/*
 * Defines the block and inline element kinds used to render a node document's text.
 */
namespace Lanrera.Windows.Views.Workflow.Views;

public enum DocBlockKind
{
    Heading, Divider, Bullet, Numbered, Blockquote, CodeBlock, Blank, Text, Checkbox, Table
}

public enum DocInlineKind
{
    Text, Bold, Italic, Code, Strike, Link
}
