using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Proposal;

public partial class EmailActionPopover : UserControl
{
    // VM
    private EmailActionViewModel? _vm;

    public event Action? Dismissed;
    public event Action? Completed;

    public EmailActionPopover()
    {
        InitializeComponent();
    }

    public void Configure(EmailActionViewModel vm, IMailRow email)
    {
        // The view model is stored before it is loaded so the click handlers can act on it; until
        // Configure runs, they return without doing anything.
        _vm = vm;
        DataContext = vm;
        // 워크플로우 컨텍스트 준비 (.7.13) 후 승인자/페이로드/상태 비동기 로드(.7.14).
        vm.PrepareApproval(email);
        vm.LoadApprovalFor(email);
    }

    public void RequestDismiss() => Dismissed?.Invoke();

    /// <summary>판정 전송을 방어적으로 격리한다. await 된 DID 발행이 예외를 올리면 async-void 에 닿아
    /// 앱이 내려간다. 승인한 초안을 못 읽어 보내지 않는 것이 의도된 막힘이면
    /// Information으로만 남기고, 그 밖의 실패는 원인과 함께 Error로 남긴다.</summary>
    private static async Task GuardVerdictAsync(string verb, Func<Task> work)
    {
        // Each catch handles one kind of failure and never rethrows, so awaiting this from an
        // async void handler cannot crash the app.
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            // 시트 닫힘 등으로 상태 전이가 취소됨 — 판정 전송 실패가 아님.
        }
        catch (Lanrera.Windows.WorkflowEngine.Core.ApprovalDraftUnavailableException ex)
        {
            // "못 읽으면 보내지 않는다" — 설계가 요구한 동작이지 사고가 아님.
            Log.Information("[제안] 판정 보류 — 승인한 초안을 못 읽어 보내지 않음 verb={Verb} 사유={Why}", verb, ex.Reason);
        }
        catch (Exception ex)
        {
            // 그 밖의 실패는 앱에 원인을 남기고 사용자에게 안내 배너를 띄운다.
            Log.Error(ex, "[제안] 판정 전송 실패 verb={Verb}", verb);
            // Only the general catch shows a banner; a cancelled transition and a draft that could
            // not be read end without notifying the user.
            UserNotice.Banner(AppCopy.L("proposal.verdictFailedTitle"), AppCopy.L("proposal.verdictFailedBody"));
        }
    }

    private async void OnApprove(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // (.7.15) DID 발행 → 외부 제출 → /workflow/approve 또는 /request-edit/post-rejection.
        // await 를 가드로 감싸 오류가 async-void 에 닿지 않게 하고, 실패 원인을 앱에 남기며 안내 배너를 띄운다.
        await GuardVerdictAsync("approve", () => _vm.ApproveWorkflowAsync(() => Completed?.Invoke()));
    }

    private async void OnReject(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Reject follows the same guard as approve, so its failures get the same handling and
        // logging.
        await GuardVerdictAsync("reject", () => _vm.RejectWorkflowAsync(() => Completed?.Invoke()));
    }
}
