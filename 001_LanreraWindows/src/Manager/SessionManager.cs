/*
 * Tracks which user email the current session belongs to and tears the session down on sign-out.
 * The constructor subscribes to login events and adopts an event's email only when no user is set
 * and no logout is underway. SignOut removes that user's stored secrets, clears per-user caches
 * and publishes SessionExpired. SessionStamp lets async work capture the session generation and
 * account, then check later through IsCurrent that neither has changed.
 */
#nullable enable

using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using System;

namespace Lanrera.Windows.Manager
{
    public sealed class SessionManager
    {
        private readonly CredentialStorage _credentials;
        private readonly EventBus _bus;
        private readonly AuthLogger _log;
        private readonly IDisposable _loginSub;

        public SessionManager(CredentialStorage credentials, EventBus bus, AuthLogger log)
        {
            _credentials = credentials;
            _bus = bus;
            _log = log;

            _loginSub = _bus.On<LoginCompleted>()
                .Subscribe(e =>
                {
                    if (!string.IsNullOrEmpty(CurrentUserEmail)) return;
                    if (string.IsNullOrWhiteSpace(e.AccountEmail)) return;
                    if (AppErrorSender.IsLoggingOut) return;

                    SetCurrentUser(e.AccountEmail.Trim());
                });
        }

        public string? CurrentUserEmail { get; private set; }

        public void SetCurrentUser(string email)
        {
            CurrentUserEmail = email;
            _log.Info("Session user set: {Email}", email);
        }

        /// <summary>
        /// Clears only the in-memory email and keeps stored credentials, so the next LoginCompleted
        /// can set a new user.
        /// </summary>
        public void ForgetSessionUserForAccountSwitch()
        {
            CurrentUserEmail = null;
            _log.Info("Session user cleared — account switch");
        }

        public string? GetImapCredential(string email)
            => _credentials.GetSecret(email);

        public void SaveImapCredential(string email, string password)
            => _credentials.SaveSecret(email, password);

        public void SignOut(bool fullReset = false, bool preserveUserData = false)
        {
            // With preserveUserData, the stored secret, the token bundle and the departed-user
            // caches are all kept.
            if (!preserveUserData && !string.IsNullOrEmpty(CurrentUserEmail))
            {
                _credentials.RemoveSecret(CurrentUserEmail);
                _credentials.RemoveTokenBundle(CurrentUserEmail);
            }

            // Logged before CurrentUserEmail is cleared, so hadUser reflects the user being signed
            // out.
            _log.Info("User signed out (hadUser={HadUser}, fullReset={Reset})",
                      !string.IsNullOrEmpty(CurrentUserEmail), fullReset);
            CurrentUserEmail = null;
            if (!preserveUserData) ForgetDepartedUserData();

            _bus.Publish(new SessionExpired(fullReset));
        }

        public void ForgetDepartedUserData()
        {
            // Each cleanup step runs in its own try, so a failure is logged and the remaining
            // steps still run.
            try { AppServices.Get<Manager.Auth.AccessTokenManager>()?.InvalidateCache(); }
            catch (Exception ex) { _log.Warn("Departed user data — access token cache invalidate failed kind={Kind}", ex.GetType().Name); }

            try { NetworkCanvas.OrgMembershipSuggestionManager.Shared.ClearAll(); }
            catch (Exception ex) { _log.Warn("Departed user data — org suggestion keys clear failed kind={Kind}", ex.GetType().Name); }

            try { NetworkCanvas.OrgRecommendationDismissStore.Shared.ClearAll(); }
            catch (Exception ex) { _log.Warn("Departed user data — org recommendation dismiss keys clear failed kind={Kind}", ex.GetType().Name); }
        }
    }

    public readonly record struct SessionStamp(long Generation, string? Account)
    {
        public static SessionStamp Capture(string? account)
            => new(AppErrorSender.SessionGeneration, Normalize(account));

        public bool IsCurrent(string? accountNow)
        {
            if (AppErrorSender.IsLoggingOut) return false;
            if (AppErrorSender.SessionGeneration != Generation) return false;
            return Account is null || string.Equals(Account, Normalize(accountNow), StringComparison.Ordinal);
        }

        private static string? Normalize(string? account)
            => string.IsNullOrWhiteSpace(account) ? null : account.Trim().ToLowerInvariant();
    }
}
