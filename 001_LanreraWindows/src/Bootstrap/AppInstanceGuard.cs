using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Serilog;

namespace Lanrera.Windows.Bootstrap;

/// <summary>
/// Single instance guard — prevents simultaneous execution per Windows user via a named mutex,
/// and forwards deeplink arguments to the running instance via named pipes.
/// </summary>
internal static class AppInstanceGuard
{
    /// <summary>
    /// [WHY] Both the mutex and pipe names are built per Windows user, so an instance left in another
    /// user's session cannot block this one — "one instance per user".
    /// </summary>
    internal static readonly string MutexName = $@"Global\Lanrera.Windows.SingleInstance.{UserTag(Environment.UserDomainName, Environment.UserName)}";

    /// <summary>
    /// Same user tag as the mutex, so a forwarding client only reaches the instance holding that
    /// user's mutex.
    /// </summary>
    internal static readonly string PipeName = $"Lanrera.Windows.DeepLink.{UserTag(Environment.UserDomainName, Environment.UserName)}";

    /// <summary>
    /// [WHY] Current user only and first instance only, so no other process can take over the pipe name.
    /// </summary>
    internal const PipeOptions ServerPipeOptions =
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance;

    internal const PipeOptions ClientPipeOptions =
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;

    internal static string UserTag(string domain, string user)
    {
        // The domain and user pair is hashed so names with characters not allowed in kernel object
        // names still give a valid name; 8 bytes give 16 hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{domain}\\{user}"));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    public static Mutex? Owner { get; set; }

    public static bool TryAcquire(out Mutex? owner)
    {
        bool createdNew = false;
        owner = null;
        try
        {
            // initiallyOwned is true, so the mutex is owned only when createdNew; a mutex opened
            // that already exists is not owned and is closed at once.
            var mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }
            owner = mutex;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to acquire single-instance mutex");
            // On an exception createdNew is still false unless the constructor set it first, so a
            // failure almost always reports "another instance runs".
            return createdNew;
        }
    }

    /// <summary>
    /// [WHY] Retries acquiring the mutex until the timeout — covers the interval while a running instance
    /// is still shutting down (or its handle is being cleaned up by the OS).
    /// </summary>
    public static async Task<Mutex?> TryAcquireWithRetryAsync(TimeSpan timeout, TimeSpan interval)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (TryAcquire(out var owner)) { return owner; }
            if (DateTime.UtcNow >= deadline) { return null; }
            // ConfigureAwait(true) returns to the starting context, so the caller can touch UI
            // state with the returned mutex.
            try { await Task.Delay(interval).ConfigureAwait(true); } catch { }
        }
    }

    /// <summary>
    /// [WHY] Releases and disposes the owned mutex; a release failure is only logged so the shutdown path never throws.
    /// </summary>
    public static void Release()
    {
        // Owner is cleared before releasing, so a second Release call is a no-op instead of
        // releasing twice.
        var mutex = Owner;
        Owner = null;
        if (mutex is null) { return; }
        try
        {
            // Throws if the calling thread does not own the mutex, so it should run on the thread
            // that acquired it.
            mutex.ReleaseMutex();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "단일 인스턴스 Mutex 반환 실패 — 핸들은 그대로 닫는다");
        }
        finally
        {
            try { mutex.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// [WHY] Sends the arguments to the running instance, waiting at most 2s for the connection.
    /// </summary>
    public static async Task ForwardArgsToRunningInstanceAsync(string[] args)
    {
        try
        {
            // Client must be the same user as the server, matching the CurrentUserOnly server
            // options.
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await client.ConnectAsync(2000);

            // Arguments are newline-joined, so an argument containing a newline arrives split in
            // two; no length prefix is sent, so the reader has to read until the pipe closes.
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", args));
            await client.WriteAsync(bytes);
            await client.FlushAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not forward deep link to running instance");
        }
    }
}
