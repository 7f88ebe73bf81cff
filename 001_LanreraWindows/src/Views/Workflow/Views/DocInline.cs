using System;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// One inline span of parsed handbook markdown; Target is set for links only.
/// </summary>
public sealed record DocInline(DocInlineKind Kind, string Text, Uri? Target = null);
