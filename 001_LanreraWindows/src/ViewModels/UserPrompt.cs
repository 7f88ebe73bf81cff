using Serilog;

namespace Lanrera.Windows.ViewModels;

/// <summary>A prompt button's visual role: the default action, a plain one, a destructive one or cancel.</summary>
public enum PromptRole
{
    Normal,
    Prominent,
    Destructive,
    Cancel,
}

/// <summary>The fill a sheet button wears: plain push, the default (accent) fill, or destructive.</summary>
public enum AlertButtonFill
{
    Push,
    Default,
    Destructive,
}

/// <summary>One button of a choice prompt.</summary>
public sealed record PromptChoice(string Label, PromptRole Role = PromptRole.Normal);

/// <summary>The text field of a text prompt: its starting text, placeholder, width (0 = default) and whether the text starts selected.</summary>
public sealed record TextPromptField(string Prefill, string? Placeholder = null, double Width = 0, bool SelectAll = false);

/// <summary>
/// Modal prompts for the core: the app's UI layer sets the presenters at start-up and every
/// caller goes through here. Without a presenter nothing is shown: a choice prompt answers -1
/// (no choice), a text prompt null.
/// </summary>
public static class UserPrompt
{
    /// <summary>(title, message, choices, default index) → picked index, or -1 when dismissed.</summary>
    public static Func<string, string, IReadOnlyList<PromptChoice>, int, int>? Presenter { get; set; }

    /// <summary>Like <see cref="Presenter"/>, but the dialog cannot be dismissed without a choice.</summary>
    public static Func<string, string, IReadOnlyList<PromptChoice>, int, int>? RequiredPresenter { get; set; }

    /// <summary>(title, message, prefill, validate, invalid message, ok label, cancel label) → text, or null when cancelled.</summary>
    public static Func<string, string, string, Func<string, bool>?, string?, string, string, string?>? TextPresenter { get; set; }

    /// <summary>As <see cref="TextPresenter"/>, with a described field instead of a bare prefill.</summary>
    public static Func<string, string, TextPromptField, Func<string, bool>?, string?, string, string, string?>? FieldTextPresenter { get; set; }

    /// <summary>A notice the caller does not wait for.</summary>
    public static Action<string, string, IReadOnlyList<PromptChoice>>? NoticePresenter { get; set; }

    /// <summary>Asks for one of <paramref name="choices"/>; -1 when dismissed or nothing can present.</summary>
    public static int Ask(string title, string? message, IReadOnlyList<PromptChoice> choices, int defaultIndex = 0)
    {
        var presenter = Presenter;
        if (presenter is null)
        {
            Log.Warning("[Prompt] 프레젠터 없음 — 선택 없이 닫음");
            return -1;
        }
        return presenter(title, message ?? string.Empty, choices, defaultIndex);
    }

    /// <summary>Asks for one of <paramref name="choices"/> in a dialog that only a choice closes.</summary>
    public static int AskRequired(string title, string? message, IReadOnlyList<PromptChoice> choices, int defaultIndex = 0)
    {
        var presenter = RequiredPresenter ?? Presenter;
        if (presenter is null)
        {
            Log.Warning("[Prompt] 프레젠터 없음 — 필수 선택 없이 닫음");
            return -1;
        }
        return presenter(title, message ?? string.Empty, choices, defaultIndex);
    }

    /// <summary>A blocking notice with one button.</summary>
    public static void Inform(string title, string? message, string okLabel)
        => Ask(title, message, new[] { new PromptChoice(okLabel, PromptRole.Prominent) }, 0);

    /// <summary>A notice with one button that the caller does not wait for.</summary>
    public static void Notify(string title, string? message, string okLabel)
    {
        var presenter = NoticePresenter;
        if (presenter is null)
        {
            Log.Information("[Prompt] 안내 프레젠터 없음 — 표시 안 함");
            return;
        }
        presenter(title, message ?? string.Empty, new[] { new PromptChoice(okLabel, PromptRole.Prominent) });
    }

    /// <summary>Asks for a line of text starting from <paramref name="prefill"/>; null when cancelled.</summary>
    public static string? AskText(string title, string? message, string prefill,
        Func<string, bool>? validate, string? invalidMessage, string okLabel, string cancelLabel)
    {
        var presenter = TextPresenter;
        if (presenter is null) return AskText(title, message, new TextPromptField(prefill), validate, invalidMessage, okLabel, cancelLabel);
        return presenter(title, message ?? string.Empty, prefill, validate, invalidMessage, okLabel, cancelLabel);
    }

    /// <summary>Asks for a line of text in the described field; null when cancelled.</summary>
    public static string? AskText(string title, string? message, TextPromptField field,
        Func<string, bool>? validate, string? invalidMessage, string okLabel, string cancelLabel)
    {
        var presenter = FieldTextPresenter;
        if (presenter is null)
        {
            Log.Warning("[Prompt] 입력 프레젠터 없음 — 취소로 처리");
            return null;
        }
        return presenter(title, message ?? string.Empty, field, validate, invalidMessage, okLabel, cancelLabel);
    }
}

/// <summary>
/// Confirmation before an action that cannot be undone: the confirm button is destructive and
/// cancel is the default.
/// </summary>
public static class IrreversibleConfirm
{
    /// <summary>The confirm (destructive, index 0) and cancel (index 1) buttons.</summary>
    public static IReadOnlyList<PromptChoice> Choices(string confirmLabel) => new[]
    {
        new PromptChoice(confirmLabel, PromptRole.Destructive),
        new PromptChoice(AppCopy.L("common.cancel"), PromptRole.Cancel),
    };

    public static bool Ask(string actionKey, string title, string? message, string confirmLabel)
    {
        var picked = UserPrompt.Ask(title, message, Choices(confirmLabel), defaultIndex: 1);
        Log.Information("[Confirm] {Action} → {Outcome}", actionKey, picked == 0 ? "confirm" : "cancel");
        return picked == 0;
    }
}

/// <summary>The host that shows banners and toasts.</summary>
public interface IUserNotice
{
    void ShowBanner(string title, string body);
    void ShowToast(string message);
}

/// <summary>Non-modal notices (banner, toast) through the host the UI layer registers.</summary>
public static class UserNotice
{
    private static IUserNotice? _host;

    public static void Use(IUserNotice host) => _host = host;

    public static void Banner(string title, string body)
    {
        if (_host is null) { Log.Debug("[Notice] 호스트 없음 — 배너 무시"); return; }
        _host.ShowBanner(title, body);
    }

    public static void Toast(string message)
    {
        if (_host is null) { Log.Debug("[Notice] 호스트 없음 — 토스트 무시"); return; }
        _host.ShowToast(message);
    }
}
