/*
 * Exception whose message and Kind hold the same code, built only through factories like
 * SheetNotResolved.
 */
using System;

namespace Lanrera.Windows.WorkflowEngine.Store;

public sealed class DataSheetManagerException : Exception
{
    public string Kind { get; }
    private DataSheetManagerException(string kind) : base(kind) { Kind = kind; }
    public static DataSheetManagerException SheetNotResolved() => new("sheetNotResolved");
}
