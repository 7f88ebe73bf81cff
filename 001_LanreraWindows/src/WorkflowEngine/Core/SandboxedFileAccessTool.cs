using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 경로를 MCP 샌드박스로 검증하는 공용 체크포인트와 예외 안전 파일 읽기·쓰기.
/// 호출부는 자기 유효 샌드박스를 잡아 넘긴다.
/// </summary>
public static class SandboxedFileAccessTool
{
    /// <summary>경로를 검증하고 거부면 거부 사유가 담긴 메시지를 돌려준다.</summary>
    public static (bool Allowed, string Normalized, string? Denial) Check(
        IMcpPathSandbox sandbox, string rawPath)
    {
        // The raw path is resolved before validation. Callers should use the normalized path for
        // all file access, not rawPath.
        var validation = sandbox.Validate(sandbox.ResolvedPath(rawPath));
        return validation.Allowed
            ? (true, validation.NormalizedPath, null)
            : (false, validation.NormalizedPath,
                $"Path is not accessible: {rawPath} ({validation.DeniedReason})");
    }

    /// <summary>검증된 경로를 텍스트로 읽는다. 실패 원인은 예외로 퍼지지 않게 null.</summary>
    public static async System.Threading.Tasks.Task<string?> ReadTextOrNull(string normalizedPath)
    {
        try
        {
            return await File.ReadAllTextAsync(normalizedPath);
        }
        catch
        {
            // Every failure returns null, so callers cannot tell a missing file from a denied or
            // locked one.
            return null;
        }
    }

    /// <summary>바이너리 읽기(MIME 식별 등). 실패는 null.</summary>
    public static async System.Threading.Tasks.Task<byte[]?> ReadBytesOrNull(string normalizedPath)
    {
        try
        {
            return await File.ReadAllBytesAsync(normalizedPath);
        }
        catch (Exception ex)
        {
            // 실패 원인(권한/공유 잠금/없음)의 예외 종류를 진단 로그에 남김.
            Serilog.Log.Debug(
                "[SandboxedFile] 바이트 읽기 실패({Kind}) — null", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>쓰기가 안 되면(권한 거부·디스크 부족 등) false — 호출부가 실패 신호를 만든다.</summary>
    public static async System.Threading.Tasks.Task<bool> WriteTextAsync(
        string normalizedPath, string contents)
    {
        try
        {
            // 없는 상위 디렉터리 자동 생성.
            var dir = Path.GetDirectoryName(normalizedPath);
            // GetDirectoryName gives null or empty for a root or bare name; creation is skipped
            // then. CreateDirectory does nothing if the folder exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // An existing file is overwritten.
            await File.WriteAllTextAsync(normalizedPath, contents);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>쓰기(바이너리). 실패는 false.</summary>
    public static async System.Threading.Tasks.Task<bool> WriteBytesAsync(
        string normalizedPath, byte[] data)
    {
        try
        {
            var dir = Path.GetDirectoryName(normalizedPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(normalizedPath, data);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
