/*
 * Restarts the application once. The first call to Relaunch marks the process as relaunching,
 * waits a short delay on a background task, and starts a new copy of the executable with a
 * relaunch argument. It then shuts the current process down, through the UI thread when possible
 * and otherwise by exiting directly after trying to checkpoint the persistent stores. Later calls
 * on the shared instance do nothing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppCore
{
    public sealed class AppRelauncher
    {
        private readonly object _gate = new object();
        private bool _hasScheduled;
        /// <summary>
        /// This is static and volatile so any thread can read IsRelaunching without the lock;
        /// nothing in this class clears it once it is set.
        /// </summary>
        private static volatile bool _isRelaunching;

        public static bool IsRelaunching => _isRelaunching;
        private AppRelauncher() { }

        public static AppRelauncher Shared { get; } = new AppRelauncher();

        public void Relaunch(TimeSpan? delay = null)
        {
            lock (_gate)
            {
                // The check and both flags sit under one lock, so two racing callers schedule only
                // one relaunch.
                if (_hasScheduled) return;
                _hasScheduled = true;
                _isRelaunching = true;
            }

            var wait = delay ?? TimeSpan.FromMilliseconds(600);
            // The path is resolved on the caller's thread before the background task starts. A
            // null path means no new process is started, but the current one still quits.
            var exePath = ResolveExePath();

            _ = Task.Run(async () =>
            {
                if (wait > TimeSpan.Zero)
                {
                    try { await Task.Delay(wait).ConfigureAwait(false); } catch { }
                }

                if (!string.IsNullOrEmpty(exePath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(exePath!)
                        {
                            UseShellExecute = true,
                            Arguments = "--relaunch"
                        });
                    }
                    catch (Exception ex)
                    {
                        TryLogError("❌ AppRelauncher 재기동 실패(종료는 진행): " + ex.Message);
                    }
                }
                else
                {
                    TryLogError("❌ AppRelauncher: 실행 파일 경로 미해석 — 재기동 없이 종료만 수행");
                }

                // Quitting happens even when starting the new process failed, so a failed relaunch
                // still ends the app.
                QuitCurrentProcess();
            });
        }
        private static string? ResolveExePath()
        {
            try
            {
                var path = Environment.ProcessPath
                           ?? Process.GetCurrentProcess().MainModule?.FileName;
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch { return null; }
        }
        private static void QuitCurrentProcess()
        {
            try
            {
                // A true return means the shutdown request was taken and this method is done; the
                // callback handed over drains the stores and exits hard. A false return or an
                // exception falls through to the direct exit below.
                if (UiThread.RequestShutdown(() =>
                {
                    EmergencyDrainBeforeHardExit("Shutdown 예외");
                    Environment.Exit(0);
                }))
                {
                    return;
                }
            }
            catch { }

            EmergencyDrainBeforeHardExit("Application/Dispatcher 미가용");
            Environment.Exit(0);
        }

        private static void EmergencyDrainBeforeHardExit(string reason)
        {
            TryLogError("[relaunch] 하드 종료 폴백(" + reason + ") — App.OnExit 미경유, WAL 배수만 시도 [#2413]");
            try
            {
                AppServices.Get<PersistenceController>()?.CheckpointAllStores();
            }
            catch { }
        }

        private static void TryLogError(string message)
        {
            try { AppServices.Get<AppLogger>()?.Error(message); } catch { }
        }
    }
}
