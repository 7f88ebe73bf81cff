/*
 * Reads the hardware model identifier with two sysctlbyname calls: a size probe with no buffer,
 * then a read into a buffer of that size. A nonzero return, an out-of-range length or an exception
 * each logs a warning and yields an empty string.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 기기 모델 — <c>sysctlbyname("hw.model")</c>. 읽기만 하는 시스템 정보 조회다.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacMachineInfo : Lanrera.Windows.Utilities.IMachineInfo
{
    /// <summary>실제 모델 식별자("Mac14,2" 류)는 32바이트 안쪽이지만, 커널이 주는 길이를
    /// 그대로 믿지 않고 상한을 둔다 — 값이 비정상이면 버퍼 접근 전에 건너뛴다.</summary>
    private const int MaxLength = 256;

    /// <inheritdoc/>
    public string ModelOrEmpty()
    {
        try
        {
            var length = 0UL;
            // With a null oldp, the kernel only writes the needed byte count into length,
            // including the terminating NUL.
            if (Native.SysctlByName("hw.model", null, ref length, IntPtr.Zero, 0) != 0)
            {
                Log.Warning(
                    "[기기모델] macOS hw.model 길이 조회 실패 — errno={Errno} · 빈 값(텔레메트리 deviceModel 「-」)",
                    Marshal.GetLastPInvokeError());
                return string.Empty;
            }
            // "Mac14,2" needs a length of 8. Zero or anything above 256 returns empty before any
            // buffer is allocated.
            if (length == 0 || length > (ulong)MaxLength)
            {
                Log.Warning(
                    "[기기모델] macOS hw.model 길이 범위 밖 — len={Len} (상한 {Max}) · 빈 값",
                    length,
                    MaxLength);
                return string.Empty;
            }
            var buffer = new byte[(int)length];
            // This call can update length to the number of bytes actually written.
            if (Native.SysctlByName("hw.model", buffer, ref length, IntPtr.Zero, 0) != 0)
            {
                Log.Warning(
                    "[기기모델] macOS hw.model 읽기 실패 — errno={Errno} · 빈 값",
                    Marshal.GetLastPInvokeError());
                return string.Empty;
            }
            // Min keeps the scan inside the buffer even if length grew between the two calls.
            var valueLength = (int)Math.Min(length, (ulong)buffer.Length);
            var terminator = Array.IndexOf(buffer, (byte)0, 0, valueLength);
            // For a length of 8, the NUL sits at index 7, so end is 7 and the terminator is left
            // out of the string. Without a NUL, the whole valueLength is used.
            var end = terminator >= 0 ? terminator : valueLength;
            return System.Text.Encoding.UTF8.GetString(buffer, 0, end).Trim();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[기기모델] macOS hw.model 조회 예외 — 빈 값(텔레메트리 deviceModel 「-」)");
            return string.Empty;
        }
    }

    /// <summary>libSystem의 sysctlbyname P/Invoke — hw.model은 CTL_HW 계열 문자열 OID다.</summary>
    private static class Native
    {
        private const string LibSystem = "/usr/lib/libSystem.B.dylib";

        /// <summary>
        /// SetLastError lets GetLastPInvokeError put errno in the warnings. ref ulong stands for
        /// the size_t pointer on 64-bit.
        /// </summary>
        [DllImport(LibSystem, EntryPoint = "sysctlbyname", SetLastError = true)]
        public static extern int SysctlByName(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            [Out] byte[]? oldp,
            ref ulong oldlenp,
            IntPtr newp,
            ulong newlen);
    }
}
