/*
 * Displays a workflow's chat messages as cards and lets the user send a reply for any one of them
 * through the workflow's runtime. LoadFromService, or LoadWorkflow, which first builds an identity
 * from a definition, stores the identity, looks up the runtime and redraws the list.
 * RenderMessages needs only the identity, so messages still appear when no runtime was found, but
 * DeliverAsync then returns without sending. A send wraps the message in a workflow_response
 * packet, picks a reply edge by chain id, attaches tool context and calls a tool chosen by message
 * type.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// Native ChatUI panel for workflow configuration.
/// Gets runtime from workflow service keyed by workflow id/persistent id.
/// </summary>
public partial class WorkflowChatPanel : UserControl
{
	private WorkflowPersistentIdentity? _workflowId;
	private WorkflowRuntime? _runtime;
	private readonly WorkflowChatUiService _service = new();
	private readonly SentThreadTracker _sentTracker = new();

	private StackPanel? _messagesList;

	public ObservableCollection<ReplyEdgeViewModel> ProgrammaticReplyEdges { get; } = new();
	public ObservableCollection<string> AvailableToolNames { get; } = new();
	public ObservableCollection<string> TelegramBotNames { get; } = new();

	public WorkflowChatPanel()
	{
		// Set before InitializeComponent so the XAML bindings resolve against this control's
		// collections.
		DataContext = this;
		InitializeComponent();
		// If the XAML has no control with this name, this stays null and RenderMessages does
		// nothing.
		_messagesList = this.FindControl<StackPanel>("MessagesList");
	}

	/// <summary>
	/// Unified entry: fetch runtime from WorkflowService using identity.
	/// </summary>
	public void LoadFromService(WorkflowPersistentIdentity? id)
	{
		_workflowId = id;
		// Cleared first so a failed lookup cannot leave the previous workflow's runtime wired to
		// the Send buttons.
		_runtime = null;
		var svc = App.Services.GetService<WorkflowService>();
		// If the identity is null or the service has no runtime for it, the panel is left without
		// a runtime and only the message list is re-rendered.
		if (id.HasValue && svc != null && svc.TryGet(id.Value, out var rt) && rt != null)
		{
			_runtime = rt;
			// The tool list is reset to exactly one entry each time a runtime is found, and any
			// exception here is ignored.
			try { AvailableToolNames.Clear(); AvailableToolNames.Add("send_response"); } catch { }
			RenderMessages();
		}
		else
		{
			RenderMessages();
		}
	}

	/// <summary>
	/// Optional legacy entry retained for callers that know a definition.
	/// </summary>
	public void LoadWorkflow(WorkflowDefinition? def)
	{
		// A null definition gives a null identity, which leads to the empty-state placeholder.
		WorkflowPersistentIdentity? id = def != null ? new WorkflowPersistentIdentity(def.Id, def.PersistentId) : null;
		LoadFromService(id);
	}

	public void RefreshMessagesPreview() => RenderMessages();

	private void RenderMessages()
	{
		if (_messagesList == null) return;
		_messagesList.Children.Clear();

		// A missing identity and an empty message list both show the same placeholder.
		if (_workflowId is not { } id)
		{
			_messagesList.Children.Add(new TextBlock
			{
				Text = "No messages for this workflow.",
				Foreground = global::Avalonia.Media.Brushes.Gray,
				FontStyle = global::Avalonia.Media.FontStyle.Italic
			});
			return;
		}

		var msgs = _service.GetMessages(id);
		if (msgs.Count == 0)
		{
			_messagesList.Children.Add(new TextBlock
			{
				Text = "No messages for this workflow.",
				Foreground = global::Avalonia.Media.Brushes.Gray,
				FontStyle = global::Avalonia.Media.FontStyle.Italic
			});
			return;
		}

		foreach (var m in msgs)
		{
			var panel = new StackPanel { Spacing = 4, Margin = new global::Avalonia.Thickness(0, 0, 0, 12) };
			var header = new TextBlock { Text = $"[{m.MessageTime:g}] {m.FriendlyID}", FontWeight = global::Avalonia.Media.FontWeight.Medium, Foreground = global::Avalonia.Media.Brushes.White };
			var body = new TextBlock { Text = m.MessageContent, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Foreground = global::Avalonia.Media.Brushes.LightGray };

			var send = new Button { Content = "↩ Send", Padding = new global::Avalonia.Thickness(12, 6, 12, 6) };
			// Each handler captures its own message, and any exception from delivery is swallowed.
			send.Click += async (_, __) =>
			{
				try { await DeliverAsync(m); } catch { }
			};

			panel.Children.Add(header);
			panel.Children.Add(body);
			panel.Children.Add(send);
			_messagesList!.Children.Add(panel);
		}
	}

	private async System.Threading.Tasks.Task DeliverAsync(ChatUIMessage message)
	{
		if (_runtime is not { } runtime) return;
		var thread = _service.ToThreadInfo(message);
		var content = new
		{
			type = "workflow_response",
			data = new
			{
				message = "Workflow response sent",
				threadId = thread.ThreadId,
				messageId = message.Id,
				content = message.MessageContent
			}
		};

		string edgeId = string.Empty;
		// When the packet yields no chain id, edgeId stays empty and the context is attached
		// without an edge.
		var chainId = WorkflowTransport.ExtractChainId(content);
		if (!string.IsNullOrEmpty(chainId))
		{
			try
			{
				var mgr = App.Services.GetService<WorkflowService>();
				// Falls back to the module-level registry when the service or its manager is
				// unavailable.
				var reg = mgr?.MessageReplyManager ?? WorkflowServiceModule.MessageReplies;
				var reply = reg.GetReply(chainId);
				if (reply != null) edgeId = reply.EdgeId;
				// The edge id is read before the entry is consumed, and the consume call is not
				// awaited.
				_ = reg.ConsumeAsync(chainId);
			}
			catch { }
		}

		var attached = runtime.AttachToolContextToPacket(content, edgeId, null);
		// Any other result is serialized and parsed again so the tool call always receives a
		// JsonElement.
		if (attached is not System.Text.Json.JsonElement el)
		{
			el = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(attached))
				.RootElement;
		}

		// Telegram messages go to send_telegram_reply, and every other message type goes to
		// message_response.
		if (message.MessageType == ChatUIMessageType.Telegram)
		{
			await runtime.ExecuteFromToolCallAsync("send_telegram_reply", el);
		}
		else
		{
			await runtime.ExecuteFromToolCallAsync("message_response", el);
		}

		// The thread is marked only after the tool call returns; an exception from that call skips
		// this step.
		_sentTracker.MarkSent(thread.ThreadId);
	}
}
