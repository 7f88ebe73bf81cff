using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 다른 Lanrera 사용자와 같이 쓰는 메일 계정 경고는 Lanrera 계정(주 계정)당 한 번.
/// 경고한 (주 계정, 메일) 쌍은 해시로만 <c>shared-account-warnings.json</c> 에 남긴다.
/// 주 계정을 모르면 경고는 하되 기록하지 않는다(다음에 다시 묻는다).
/// </summary>
public sealed class SharedAccountWarningGate
{
    private const string FileName = "shared-account-warnings.json";

    public static SharedAccountWarningGate Shared { get; } = new(() => Path.Combine(AppDataFolder.Root, FileName));

    private readonly Func<string> _path;
    private readonly object _lock = new();
    private HashSet<string>? _warned;

    internal SharedAccountWarningGate(Func<string> path) => _path = path;

    /// <summary>이 주 계정에서 이 메일로 아직 경고한 적이 없으면 true.</summary>
    public bool ShouldWarn(string email, string? ownerKey)
    {
        if (string.IsNullOrWhiteSpace(ownerKey)) return true;
        lock (_lock) return !Load().Contains(Key(email, ownerKey));
    }

    /// <summary>경고했음을 기록한다 — 주 계정을 모르거나 쓰지 못하면 false.</summary>
    public bool MarkWarned(string email, string? ownerKey)
    {
        if (string.IsNullOrWhiteSpace(ownerKey)) return false;
        lock (_lock)
        {
            var set = Load();
            if (!set.Add(Key(email, ownerKey))) return true;
            try
            {
                AtomicFile.WriteAllText(_path(), JsonSerializer.Serialize(set.OrderBy(k => k, StringComparer.Ordinal)));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[SharedAccount] 경고 기록 실패 code={Code}", ex.GetType().Name);
                return false;
            }
        }
    }

    private HashSet<string> Load()
    {
        if (_warned != null) return _warned;
        _warned = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var path = _path();
            if (File.Exists(path) && JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) is { } keys)
                _warned.UnionWith(keys);
        }
        catch (Exception ex)
        {
            Log.Warning("[SharedAccount] 경고 기록 읽기 실패 — 빈 기록으로 code={Code}", ex.GetType().Name);
        }
        return _warned;
    }

    private static string Key(string email, string ownerKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            ownerKey.Trim().ToLowerInvariant() + "\n" + (email ?? string.Empty).Trim().ToLowerInvariant()))).ToLowerInvariant();
}
