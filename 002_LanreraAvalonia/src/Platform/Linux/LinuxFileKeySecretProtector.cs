/*
 * Encrypts and decrypts stored secrets with AES-GCM under a 32-byte master key kept in a file
 * under the app data root. Both Protect overloads call Seal, and both TryUnprotect overloads call
 * Open. Seal and Open get the key through GetKey, which caches it in _key under _keyLock. GetKey
 * creates the key file only for Seal. A purpose string becomes UTF-8 associated data, so a blob
 * opens only under the purpose it was sealed with. ForgetStoredKey deletes the file and clears the
 * cache, so earlier blobs stop opening and the next Seal makes a new key.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform.Linux;

/// <summary>
/// Linux 의 ISecretProtector 구현 — 마스터 키는 앱 데이터 폴더의 키 파일(소유자만 읽고 쓰는 0600)에 두고,
/// 저장물은 그 키로 AES-GCM 봉인한다. blob: {magic(5)}{nonce(12)}{tag(16)}{ciphertext}.
/// 목적 태그는 관련 데이터로 묶어, 다른 목적으로 봉인한 blob 은 풀리지 않는다.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxFileKeySecretProtector : ISecretProtector
{
    /// <summary>
    /// Open checks for this header before reading the key and rejects any blob that does not start
    /// with these bytes.
    /// </summary>
    private static readonly byte[] Magic = [0x4F, 0x57, 0x4C, 0x4B, 0x01];
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>
    /// Serialises the cache check, the file read and the file creation, so two threads sealing at
    /// once do not both try to create the key file.
    /// </summary>
    private readonly object _keyLock = new();
    /// <summary>
    /// Null until GetKey loads or creates a key, and null again after ForgetStoredKey succeeds.
    /// </summary>
    private byte[]? _key;

    private static string KeyPath => Path.Combine(AppDataFolder.Root, "secret-protector.key");

    public byte[] Protect(byte[] plaintext) => Seal(plaintext, null);

    public bool TryUnprotect(byte[] blob, out byte[]? plaintext) => Open(blob, null, out plaintext);

    public byte[] Protect(byte[] plaintext, string purpose) => Seal(plaintext, Encoding.UTF8.GetBytes(purpose));

    public bool TryUnprotect(byte[] blob, string purpose, out byte[]? plaintext) =>
        Open(blob, Encoding.UTF8.GetBytes(purpose), out plaintext);

    /// <summary>키 파일을 지운다 — 그 뒤로는 전에 봉인한 것이 풀리지 않는다.</summary>
    public bool ForgetStoredKey()
    {
        lock (_keyLock)
        {
            try
            {
                File.Delete(KeyPath);
                // The cache is cleared only after the delete succeeds, so a failed delete leaves
                // the old key in use.
                _key = null;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[비밀보호/Linux] 키 파일을 못 지움 kind={Kind}", ex.GetType().Name);
                return false;
            }
        }
    }

    private byte[] Seal(byte[] plaintext, byte[]? purpose)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // Null here, even with create set, means the key file exists with the wrong length;
        // sealing then throws instead of overwriting that file.
        var key = GetKey(create: true) ?? throw new CryptographicException("Linux 키 파일에서 마스터 키를 확보하지 못했다");
        // Ciphertext is as long as the plaintext, so a 10-byte secret gives 5 + 12 + 16 + 10 = 43
        // bytes.
        var blob = new byte[Magic.Length + NonceSize + TagSize + plaintext.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        // Each seal gets a new random nonce, because reusing a nonce under one GCM key breaks its
        // secrecy.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, blob.AsSpan(Magic.Length + NonceSize + TagSize),
            blob.AsSpan(Magic.Length + NonceSize, TagSize), purpose);
        return blob;
    }

    private bool Open(byte[] blob, byte[]? purpose, out byte[]? plaintext)
    {
        plaintext = null;
        try
        {
            // The shortest blob that can pass is 33 bytes, which holds an empty plaintext.
            if (blob is null || blob.Length < Magic.Length + NonceSize + TagSize
                || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return false;
            // Opening never creates a key, so with no key file every blob fails.
            var key = GetKey(create: false);
            if (key is null) return false;
            var result = new byte[blob.Length - Magic.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            // A wrong key, a changed byte or a different purpose fails the tag check and throws
            // CryptographicException, which the catch turns into false with plaintext left null.
            aes.Decrypt(blob.AsSpan(Magic.Length, NonceSize), blob.AsSpan(Magic.Length + NonceSize + TagSize),
                blob.AsSpan(Magic.Length + NonceSize, TagSize), result, purpose);
            plaintext = result;
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[비밀보호/Linux] 풀기 실패 kind={Kind}", ex.GetType().Name);
            return false;
        }
    }

    private byte[]? GetKey(bool create)
    {
        lock (_keyLock)
        {
            if (_key is not null) return _key;
            var path = KeyPath;
            if (File.Exists(path))
            {
                var stored = File.ReadAllBytes(path);
                // A file of the wrong length is neither cached nor replaced, so each later call
                // reads it again and fails again.
                if (stored.Length == KeySize) return _key = stored;
                Log.Warning("[비밀보호/Linux] 키 파일 길이가 맞지 않다 — 쓰지 않는다");
                return null;
            }
            if (!create) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var fresh = RandomNumberGenerator.GetBytes(KeySize);
            // CreateNew throws if the file appeared since the Exists check. The owner-only mode is
            // applied when the file is created, not set afterwards.
            using (var fs = new FileStream(path, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew,
                       Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
            {
                fs.Write(fresh);
            }
            // The key is cached only after its bytes are written.
            return _key = fresh;
        }
    }
}
