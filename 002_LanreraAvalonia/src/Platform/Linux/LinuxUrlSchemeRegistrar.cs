using System.Diagnostics;
using System.Runtime.Versioning;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Avalonia.Platform.Linux;

/// <summary>
/// Linux 의 URL 스킴 등록 — 사용자 데이터 폴더(XDG_DATA_HOME/applications)에 스킴 처리기 데스크톱 항목을 쓰고
/// <c>xdg-mime default</c> 로 x-scheme-handler/&lt;scheme&gt; 의 기본 처리기로 둔다. 그 뒤 <c>xdg-open owluapp://…</c> 은
/// 이 앱을 링크와 함께 띄우고, 두 번째 인스턴스는 인수를 실행 중인 인스턴스로 넘긴다(단일 인스턴스).
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxUrlSchemeRegistrar : IUrlSchemeRegistrar
{
    private readonly object _lock = new();
    private string? _executable;
    // 흐름 동안 가져오기 전에 스킴을 쥐고 있던 처리기 — 흐름이 끝나면 돌려준다.
    private string? _previousOwner;

    internal static string DesktopFileId(string scheme) => $"lanrera-{scheme}.desktop";

    private static string ApplicationsDir
    {
        get
        {
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "applications");
        }
    }

    public void Register(string scheme, string executablePath)
    {
        // 앱을 싣고 도는 다른 프로그램(테스트 호스트 등)은 명령줄 링크를 받지 못하니 처리기로 올리지 않는다.
        if (System.Reflection.Assembly.GetEntryAssembly() != typeof(App).Assembly)
        {
            Log.Information("[deeplink] URL 스킴 등록 건너뜀 — 이 앱이 진입 어셈블리가 아니다 scheme={Scheme}", scheme);
            return;
        }
        lock (_lock) _executable = executablePath;
        try
        {
            Directory.CreateDirectory(ApplicationsDir);
            var path = Path.Combine(ApplicationsDir, DesktopFileId(scheme));
            File.WriteAllText(path, DesktopEntry(scheme, executablePath));
            var ok = Run("xdg-mime", "default", DesktopFileId(scheme), $"x-scheme-handler/{scheme}") is not null;
            Log.Information("[deeplink] URL 스킴 등록 scheme={Scheme} entry={Entry} xdgMime={Ok}", scheme, Path.GetFileName(path), ok);
        }
        catch (Exception ex)
        {
            Log.Warning("[deeplink] URL 스킴 등록 실패 scheme={Scheme} kind={Kind}", scheme, ex.GetType().Name);
        }
    }

    /// <summary>
    /// 데스크톱 항목 본문. <c>dotnet Lanrera.dll</c> 로 돌면 실행 파일이 dotnet 이라 dll 을 함께 싣는다.
    /// </summary>
    internal static string DesktopEntry(string scheme, string executablePath)
    {
        var command = Quote(executablePath);
        if (string.Equals(Path.GetFileNameWithoutExtension(executablePath), "dotnet", StringComparison.Ordinal)
            && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } dll)
            command += " " + Quote(dll);
        return "[Desktop Entry]\n" +
               "Type=Application\n" +
               "Name=Lanrera\n" +
               $"Exec={command} %u\n" +
               "Terminal=false\n" +
               "NoDisplay=true\n" +
               $"MimeType=x-scheme-handler/{scheme};\n";
    }

    // 데스크톱 항목 규약의 인용 — 공백 없는 경로는 그대로 둔다(xdg-open 의 단순 분해가 따옴표를 모른다).
    private static string Quote(string arg)
        => arg.IndexOfAny([' ', '\t', '"', '\'', '\\', '$', '`']) < 0 ? arg : "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\"";

    public void ClaimForFlow(string scheme)
    {
        var current = CurrentOwner(scheme);
        if (current == DesktopFileId(scheme)) return;
        string? exe;
        lock (_lock)
        {
            exe = _executable;
            _previousOwner ??= current;
        }
        if (exe is null) return;
        Log.Information("[deeplink] 로그인 흐름 동안 스킴을 가져온다 scheme={Scheme} from={From}", scheme, current ?? "(없음)");
        Register(scheme, exe);
    }

    public void ReleaseAfterFlow(string scheme)
    {
        string? previous;
        lock (_lock)
        {
            previous = _previousOwner;
            _previousOwner = null;
        }
        if (string.IsNullOrEmpty(previous)) return;
        Run("xdg-mime", "default", previous, $"x-scheme-handler/{scheme}");
        Log.Information("[deeplink] 흐름이 끝나 스킴을 돌려줬다 scheme={Scheme} to={To}", scheme, previous);
    }

    public bool HandOffUnclaimed(string rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)) return false;
        var owner = CurrentOwner(uri.Scheme);
        // 스킴의 주인이 이 앱이거나 없으면 넘길 곳이 없다.
        if (string.IsNullOrEmpty(owner) || owner == DesktopFileId(uri.Scheme)) return false;
        var started = Start("xdg-open", rawUrl);
        Log.Information("[deeplink] 이 인스턴스가 기다리지 않는 링크를 스킴 주인에게 넘겼다 owner={Owner} handed={Handed}", owner, started);
        return started;
    }

    private static string? CurrentOwner(string scheme)
        => Run("xdg-mime", "query", "default", $"x-scheme-handler/{scheme}")?.Trim() is { Length: > 0 } id ? id : null;

    /// <summary>Runs a tool and returns its output; null when it could not run or failed.</summary>
    private static string? Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return null;
            var output = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            if (!p.WaitForExit(10_000)) { try { p.Kill(); } catch { } return null; }
            if (p.ExitCode == 0) return output;
            Log.Warning("[deeplink] {Tool} 실패 exit={Code}", file, p.ExitCode);
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning("[deeplink] {Tool} 를 실행하지 못했다 kind={Kind}", file, ex.GetType().Name);
            return null;
        }
    }

    private static bool Start(string file, string arg)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false };
            psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            return p is not null;
        }
        catch (Exception ex)
        {
            Log.Warning("[deeplink] {Tool} 를 실행하지 못했다 kind={Kind}", file, ex.GetType().Name);
            return false;
        }
    }
}
