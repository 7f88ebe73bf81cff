using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Views.Workflow.ViewModels
{
    /// <summary>单条 user/assistant 气泡内容，供会话参考列表使用（不落库为独立消息行）。</summary>
    public sealed record ChatSnippetRow(bool IsUser, string Content);

    /// <summary>选中会话的标题、本地日期与首轮对话片段。</summary>
    public sealed record ChatConversationRefRow(
        string Title,
        DateTime LocalDate,
        IReadOnlyList<ChatSnippetRow> Snippets);
}
