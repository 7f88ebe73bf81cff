/*
 * The abstraction executors use to turn names into recipient suggestions; lookup and matching are
 * left to the implementation.
 */
using System.Text.Json;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 收件人解析端口:输入 = 姓名列表,输出 = 命中的 <see cref="RecipientSuggestion"/>。
/// </summary>
public interface IRecipientResolver
{
    /// <summary>
    /// This call is cancellable, and results come back as a read-only list.
    /// </summary>
    Task<IReadOnlyList<RecipientSuggestion>> ResolveNamesAsync(
        IReadOnlyList<string> names, CancellationToken ct = default);
}
