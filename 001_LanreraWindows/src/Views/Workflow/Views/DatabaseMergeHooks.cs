using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Lanrera.Windows.WorkflowEngine.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// Behavioural callbacks the merge panel invokes against the live database session.
/// Pure data, no Avalonia references taken on the body of the payload.
/// </summary>
public sealed record DatabaseMergeHooks(
    Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> FetchAllWorkflows,
    Func<WorkflowDefinition, CancellationToken, Task<bool>>          PersistWorkflow,
    Action<string>                                                   OpenWorkflowDatabase);
