/*
 * Three immutable records hold display rows as plain strings, with sizes as text and one carrying
 * a header flag.
 */
namespace Lanrera.Windows.Views.Settings;

public sealed record ProblemReportPreviewRow(string Name, string Detail, string SizeText);

public sealed record ProblemReportImageRow(string Label, string SizeText);

public sealed record ProblemReportValueRow(string Field, string Value, bool IsHeader);
