/*
 * Workflow automation levels, the save action to take, and the result of an activation attempt.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

public enum WorkflowAutomationLevel { Full, Semi, Partial }

public enum WorkflowSaveAction { None, Create, Update }

public enum WorkflowActivationOutcome { Changed, Unchanged, Blocked, SaveFailed }
