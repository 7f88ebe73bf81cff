/*
 * Builds the approval screen for an agent-composed email in code. It stacks a header (envelope
 * glyph, title, close button), a divider and an EmailSenderView bound to the VM's Sender in one
 * Panel over a spinner overlay. ApplyReady chooses the visible layer from the VM's IsReady; it
 * runs at construction, on each attach and on every IsReady change. Attaching calls the VM's
 * Attach and subscribes to PropertyChanged, detaching unsubscribes and calls Detach, and the close
 * button forwards to the VM's Close.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// 에이전트가 만든 메일을 <b>보내기 전에 보여 주는</b> 승인 화면 — 이메일 쏘기 화면의 수신자 목록(<see cref="EmailSenderView"/>)을 그대로 쓴다.
///
/// 상단 헤더에는 아이콘 · 제목 · 닫기 버튼을 두고, 그 아래 구분선과 수신자 목록이 온다.
/// VM이 준비되기 전에는 스피너와 안내 문구를 보여 준다. 결과 처리는 <see cref="AgentComposeReviewViewModel"/> 쪽에 있다.
/// </summary>
public sealed class AgentComposeReviewView : UserControl
{
	/// <summary>
	/// Null when no VM was supplied; every use is null-checked, and the view then shows only the
	/// not-ready overlay.
	/// </summary>
	private readonly AgentComposeReviewViewModel? _vm;
	// ── 준비 전/후 오버레이 ──
	private readonly Control _readyLayer;   // 레이아웃 패널 — 준비가 끝나면 보인다
	private readonly Control _notReadyLayer; // 로더 — 준비 전에만 보인다
	private readonly MacSpinner _spinner;
	/// <summary>
	/// Tracks whether OnVmPropertyChanged is hooked, so attach adds it once and detach removes it
	/// only if it was added.
	/// </summary>
	private bool _subscribed;

	public AgentComposeReviewView(McpAgentScreenState state)
		: this(state, AgentComposeReviewViewModel.Create(state))
	{
	}

	/// <summary>VM을 미리 만들어 주입한다. VM이 null이면 준비 전 오버레이만 보인다.</summary>
	public AgentComposeReviewView(McpAgentScreenState state, AgentComposeReviewViewModel? vm)
	{
		_vm = vm;

		// Both layers share one Panel and overlap in the same area, so only their visibility
		// decides which one shows.
		var root = new Panel();

		if (vm is not null)
		{
			// With LastChildFill, the header and divider docked on top keep their own height, and
			// the sender view added last fills the rest.
			var layout = new DockPanel { LastChildFill = true };
			// Bound through DynamicResourceExtension so the background follows theme changes
			// instead of being read once.
			layout[!Panel.BackgroundProperty] = new DynamicResourceExtension("LanreraWorkspaceBodyBrush");
			var header = BuildHeader(vm);
			DockPanel.SetDock(header, Dock.Top);
			layout.Children.Add(header);
			var divider = BuildDivider();
			DockPanel.SetDock(divider, Dock.Top);
			layout.Children.Add(divider);

			var senderView = new EmailSenderView { DataContext = vm.Sender };
			senderView[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("LanreraWorkspaceBodyBrush");
			layout.Children.Add(senderView);

			_readyLayer = layout;
			root.Children.Add(layout);
		}

		_spinner = new MacSpinner { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center };
		_notReadyLayer = BuildNotReady(_spinner);
		// Added after the ready layer, so it draws above it while both are in the tree.
		root.Children.Add(_notReadyLayer);

		Content = root;
		// Sets the first visibility before the control is attached, so the right layer shows from
		// the first layout.
		ApplyReady();
	}

	// ─────────────────────────────────────────────────────────────
	// 헤더 — 아이콘 · 제목 | 닫기
	// ─────────────────────────────────────────────────────────────

	private Control BuildHeader(AgentComposeReviewViewModel vm)
	{
		var grid = new DockPanel { Height = 44, Margin = new Thickness(14, 0), LastChildFill = true };

		// 닫기 — VM의 도움말 텍스트를 툴팁으로 단다.
		var close = BuildCloseButton(vm.CloseHelpText);
		close.Click += OnCloseClick;
		// Docked right and added first, it keeps its width; the last child, the title area, fills
		// what is left.
		DockPanel.SetDock(close, Dock.Right);
		grid.Children.Add(close);

		var left = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
		// "envelope" — 이메일 쏘기 창이 쓰는 심볼 그대로
		var envelope = WorkflowViewsUi.GlyphText("envelope", size: 13, weight: Lanrera.Avalonia.Platform.SymbolWeight.Semibold);
		envelope[!SymbolIcon.BrushProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
		envelope.Width = 19;
		envelope.Margin = new Thickness(0, 0, 8, 0);
		DockPanel.SetDock(envelope, Dock.Left);
		left.Children.Add(envelope);
		// Limited to one line with a character ellipsis, so a long title is cut to the space
		// beside the close button.
		var title = new TextBlock
		{
			Text = vm.TitleText,
			FontSize = 14,
			FontWeight = FontWeight.SemiBold,
			MaxLines = 1,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavTextBrush");
		left.Children.Add(title);
		grid.Children.Add(left);

		return grid;
	}

	/// <summary>× 닫기 버튼(25×24, 글리프 가운데).</summary>
	internal static Button BuildCloseButton(string tooltip)
	{
		var x = WorkflowViewsUi.GlyphText("xmark", size: 12, weight: Lanrera.Avalonia.Platform.SymbolWeight.Semibold);
		x[!SymbolIcon.BrushProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");
		x.HorizontalAlignment = HorizontalAlignment.Center;
		var button = WorkflowViewsUi.PlainButton(x, tooltip);
		// The fixed 25×24 size, zero padding and centred content keep the glyph in the middle of
		// the click area.
		button.Width = 25;
		button.Height = 24;
		button.Padding = new Thickness(0);
		button.HorizontalContentAlignment = HorizontalAlignment.Center;
		button.VerticalContentAlignment = VerticalAlignment.Center;
		return button;
	}

	private static Control BuildDivider()
	{
		var divider = new Border { Height = 1 };
		divider[!Border.BackgroundProperty] = new DynamicResourceExtension("LanreraWorkspaceSeparatorBrush");
		return divider;
	}

	// ─────────────────────────────────────────────────────────────
	// 준비 전 오버레이 — 스피너 + 글씨 (둘 다 가운데, 스피너가 위)
	// ─────────────────────────────────────────────────────────────

	private static Control BuildNotReady(MacSpinner spinner)
	{
		// Text comes from the static NotReadyText, so it is available even when no VM exists.
		var text = new KoreanTextBlock
		{
			Text = AgentComposeReviewViewModel.NotReadyText,
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LanreraNavSecondaryTextBrush");

		var stack = new StackPanel
		{
			Spacing = 10,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Children = { spinner, text },
		};
		return stack;
	}

	// ─────────────────────────────────────────────────────────────
	// 생명주기
	// ─────────────────────────────────────────────────────────────

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Attach runs on every attach, but the subscription is added only once because of
		// _subscribed.
		_vm?.Attach();
		if (_vm is not null && !_subscribed)
		{
			_vm.PropertyChanged += OnVmPropertyChanged;
			_subscribed = true;
		}
		// Reapplied because IsReady may have changed while the view was detached and not
		// listening.
		ApplyReady();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		if (_vm is not null)
		{
			// Unsubscribes before Detach and clears the flag, so a later reattach subscribes
			// again.
			if (_subscribed) { _vm.PropertyChanged -= OnVmPropertyChanged; _subscribed = false; }
			_vm.Detach();
		}
		base.OnDetachedFromVisualTree(e);
	}

	private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only IsReady changes affect this view; other property notifications are ignored.
		if (e.PropertyName == nameof(AgentComposeReviewViewModel.IsReady)) ApplyReady();
	}

	private void ApplyReady()
	{
		// No VM counts as not ready.
		var ready = _vm?.IsReady ?? false;
		// _readyLayer is built only when a VM was given, so it can be null here.
		if (_readyLayer is not null) _readyLayer.IsVisible = ready;
		_notReadyLayer.IsVisible = !ready;
		// The spinner animates only while the not-ready overlay is visible.
		_spinner.IsSpinning = !ready;
	}

	private void OnCloseClick(object? sender, RoutedEventArgs e) => _vm?.Close();
}
