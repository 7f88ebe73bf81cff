#nullable enable

namespace Lanrera.Windows.Core;

// 동기 호출부→async 함수 연결. 작업은 스레드풀에서 돌리고 호출한 스레드는 그 결과를 기다린다.
public static class AsyncBridge
{
    /// <summary>
    /// Running the work on the thread pool means its awaits never resume on the caller's context,
    /// so a caller that owns a synchronization context can block here without waiting on itself.
    /// </summary>
    public static T RunSync<T>(Func<Task<T>> work) =>
        Task.Run(work).GetAwaiter().GetResult();

    public static void RunSync(Func<Task> work) =>
        Task.Run(work).GetAwaiter().GetResult();
}
