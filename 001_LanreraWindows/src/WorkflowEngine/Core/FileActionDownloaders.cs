/*
 * Status enums for text file reads, CSV target lookup, attachment download rejections and
 * attachment save results.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum TextFileReadStatus { Ok, NotFound, TooLarge, NotText, Unreadable }

public enum CsvReadTargetKind { Ready, NeedSelection, NotFound }

public enum AttachmentDownloadRejectReason { HttpError, Oversize, OutOfSizeRange, HtmlNotFile }

public enum AttachmentSaveResult { Saved, FilteredOut, MissingSource }
