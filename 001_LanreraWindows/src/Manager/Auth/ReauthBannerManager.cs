#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Feeds the "sign in again" banner from <see cref="AccountReauthRegistry"/>: <see cref="Current"/>
/// is the first marked account the user has not put off. "Later" hides an account until it is
/// marked anew; "Reconnect" starts the OAuth sign-in aimed at that account (a password account
/// opens the settings instead, since only a new password helps).
/// </summary>
public sealed partial class ReauthBannerManager : ObservableObject
{
    public static ReauthBannerManager Shared { get; } = new();

    private readonly object _lock = new();
    private readonly HashSet<string> _snoozed = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] private string? _current;
    [ObservableProperty] private string? _reconnectError;

    private ReauthBannerManager()
    {
        AccountReauthRegistry.Shared.Changed += OnRegistryChanged;
        Update();
    }

    private void OnRegistryChanged(string? email, bool marked)
    {
        // A new mark brings an account that was put off back onto the banner.
        if (marked && email is not null)
            lock (_lock) _snoozed.Remove(email);
        UiThread.RunOrPost(Update);
    }

    private void Update()
    {
        string? next;
        lock (_lock)
            next = AccountReauthRegistry.Shared.MarkedEmails
                .Where(e => !_snoozed.Contains(e))
                .OrderBy(e => e, StringComparer.Ordinal)
                .FirstOrDefault();
        if (!string.Equals(next, Current, StringComparison.OrdinalIgnoreCase)) ReconnectError = null;
        Current = next;
    }

    public void Snooze(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        lock (_lock) _snoozed.Add(email.Trim().ToLowerInvariant());
        Update();
    }

    public async void Reconnect(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        var account = email.Trim();
        ReconnectError = null;
        try
        {
            var services = AppServices.Provider;
            var provider = (await (services?.GetService<IUserRepository>()?.GetAsync(account) ?? Task.FromResult<Models.UserEntity?>(null)))?.Provider;
            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                services?.GetService<AppStateViewModel>()?.GoToSettings();
                return;
            }
            var auth = services?.GetService<AuthManager>();
            if (auth is null)
            {
                Log.Warning("[ReauthBanner] 재연결 무동작 reason=auth_unresolved");
                return;
            }
            var microsoft = MailProviderPolicy.NormalizeToServer(provider) == "microsoft";
            var result = await auth.StartLoginDetailedAsync(
                microsoft ? AuthManager.Provider.Microsoft : AuthManager.Provider.Google, true, account);
            if (!result.Started)
                ReconnectError = LoginFailureText.Message(result);
        }
        catch (Exception ex)
        {
            Log.Warning("[ReauthBanner] 재연결 시작 실패 kind={Kind}", ex.GetType().Name);
            ReconnectError = LoginFailureText.Message(new LoginStartResult(false, LoginUrlFailure.BrowserOpenFailed, Error: ex));
        }
    }
}
