using System;
using System.IO;

namespace Lanrera.Windows.ViewModels;

public static class AppDataFolder
{
    /// <summary>
    /// Guards both the folder name and the cached root, so a rename and the first Root read cannot
    /// interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static string _folderName = DefaultFolderName;
    private static string? _root;

    public const string DefaultFolderName = "Lanrera";

    /// <summary>Folder name under LocalApplicationData.</summary>
    public static string FolderName
    {
        get
        {
            lock (Gate)
            {
                return _folderName;
            }
        }
    }

    public static string Root
    {
        get
        {
            lock (Gate)
            {
                // Computed once. Later UseFolderName calls can only repeat the same name.
                if (_root is not null) return _root;
                // Never fall back to the current working directory: Velopack-installed apps can
                // start with CWD = the Setup folder, and writing data there made a reinstall
                // destroy the user's account + settings (2026-05-12-리뷰).
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // An empty or relative path would resolve against the working directory, so this
                // throws instead.
                if (string.IsNullOrWhiteSpace(local) || !Path.IsPathRooted(local))
                {
                    throw new InvalidOperationException(
                        $"OS 가 LocalApplicationData 경로를 주지 않았다('{local}') — 앱 데이터 루트를 정할 수 없다. " +
                        "작업 디렉터리에 데이터를 쓰지 않도록 여기서 멈춘다(HOME · XDG_DATA_HOME 환경을 확인할 것).");
                }
                return _root = Path.Combine(local, _folderName);
            }
        }
    }

    public static string TempRoot
    {
        get
        {
            // Reading Root forces the LocalApplicationData check and fixes the name before any
            // temp path uses it.
            _ = Root; // 루트가 정해진 뒤에야 TEMP 를 쓴다
            return Path.Combine(Path.GetTempPath(), FolderName);
        }
    }

    /// <summary>
    /// Non-null only when a custom folder name is in use: the default-named folder beside it. Any
    /// failure gives null.
    /// </summary>
    public static string? LegacyDefaultRoot
    {
        get
        {
            try
            {
                string folderName;
                lock (Gate)
                {
                    folderName = _folderName;
                }
                if (string.Equals(folderName, DefaultFolderName, StringComparison.Ordinal)) return null;
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(local) || !Path.IsPathRooted(local)) return null;
                return Path.Combine(local, DefaultFolderName);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Brand must call this before anything reads <see cref="Root"/> — root is computed once.
    /// </summary>
    public static void UseFolderName(string folderName)
    {
        // A folder name is one path segment. Path.Combine(Root, "..") escapes the LocalAppData\Lanrera
        // subtree, so reject separators, "." / "..", and anything that is not already a plain file
        // name (covers rooted paths on every OS, not just ASCII names).
        if (string.IsNullOrWhiteSpace(folderName)
            || folderName.IndexOfAny(['/', '\\']) >= 0
            || folderName is "." or ".."
            || !string.Equals(Path.GetFileName(folderName), folderName, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "데이터 폴더명은 비어 있거나 경로 구분자를 포함하거나 '.'·'..' 이거나 파일 이름이 아닌 값일 수 없다",
                nameof(folderName));
        }
        // The name is validated before the lock, so an invalid value never touches state.
        lock (Gate)
        {
            if (_root is not null)
            {
                // Repeating the name already fixed is allowed, so a repeated brand call is
                // harmless.
                if (string.Equals(_folderName, folderName, StringComparison.Ordinal)) return;
                throw new InvalidOperationException(
                    $"데이터 루트가 이미 '{_root}' 로 고정된 뒤라 폴더명을 '{folderName}' 로 바꿀 수 없다 — " +
                    "앱 진입점 첫 줄에서, 누가 AppDataFolder.Root 를 읽기 전에 불러야 한다.");
            }
            _folderName = folderName;
        }
    }
}
