/*
 * Compares two items as the same, conflicting or unrelated.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

public enum ConflictKind { Same, Conflict, Unrelated }
