using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Lanrera.Windows.Utilities;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 의 ISecretProtector 구현 — 마스터 키는 로그인 키체인(Generic Password)에 두고,
/// 저장물은 그 키로 직접 AES-GCM 봉인한다.
///
/// 왜 DPAPI 처럼 OS 가 해 주지 않나: macOS .NET 에는 Windows ProtectedData 흉내를 낼 OS
/// 서비스가 없다. 필요한 건 "디스크 파일만으로는 못 푼다" 는 경계이고, 그건 마스터 키를
/// OS 키체인에 두기만 하면 된다 — 암호화 프리미티브는 이미 런타임에 갖춰져 있다(AesGcm).
///
/// blob: {magic(5)}{nonce(12)}{tag(16)}{ciphertext}.
/// 키는 프로세스 수명 동안 한 번만 읽는다(호출마다 키체인 왕복 금지).
/// macOS Protect(byte[], String) 은 목적 태그를 암호문에 붙여 다른 기능으로 가져가지 못하게
/// 한다. 기존 봉인 파일은 magic v1 로 풀린다.
///
/// kSecAttrAccessible 을 걸지 않는다(WhenUnlocked 기본).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacKeychainSecretProtector : ISecretProtector
{
    /// <summary>
    /// The last magic byte is the format version, so TryUnprotect rejects any blob whose header
    /// differs in any byte.
    /// </summary>
    private static readonly byte[] Magic = [0x4F, 0x57, 0x4B, 0x43, 0x01];
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>마스터 키를 식별하는 서비스명 — 앱 신원을 식별자에 박아 다른 도구의
    /// 키체인 항목과 섞이지 않게 한다.</summary>
    private const string KeychainService = "com.lanrera.secret-protector";
    /// <summary>
    /// The account name carries a version, so a key under a new name would not collide with this
    /// item.
    /// </summary>
    private const string KeychainAccount = "master-key-v1";

    private readonly object _keyLock = new();
    private byte[]? _key;

    /// <summary>
    /// Blob layout, for example with a 10-byte plaintext: 5 magic + 12 nonce + 16 tag + 10
    /// ciphertext = 43 bytes.
    /// </summary>
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var key = GetKey(create: true)
            ?? throw new CryptographicException("macOS 키체인에서 마스터 키를 확보하지 못했다");
        var blob = new byte[Magic.Length + NonceSize + TagSize + plaintext.Length];
        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        var tag = blob.AsSpan(Magic.Length + NonceSize, TagSize);
        var cipher = blob.AsSpan(Magic.Length + NonceSize + TagSize);
        Magic.CopyTo(blob, 0);
        // A fresh random nonce for every call; with a single long-lived key, reusing a nonce under
        // GCM would break confidentiality.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, cipher, tag);
        return blob;
    }

    /// <summary>
    /// Every failure, including a missing key, a bad header, a tag mismatch or a keychain error,
    /// collapses to false with plaintext set to null.
    /// </summary>
    public bool TryUnprotect(byte[] blob, out byte[]? plaintext)
    {
        plaintext = null;
        try
        {
            // 33 bytes is the minimum, for an empty plaintext; a shorter blob could not hold the
            // header, nonce and tag.
            if (blob is null || blob.Length < Magic.Length + NonceSize + TagSize)
            {
                return false;
            }
            if (!blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                return false;
            }
            // create is false so that reading a blob never makes a new key; a new key could not
            // open old blobs anyway.
            var key = GetKey(create: false);
            if (key is null)
            {
                // 키가 키체인에 없다 — 마스터 키는 blob 으로 복구할 수 없어 재암호화가 불가능하다.
                // 호출부에는 의심 손상과 같은 "못 풀었다" 로 돌아간다.
                return false;
            }
            var nonce = blob.AsSpan(Magic.Length, NonceSize);
            var tag = blob.AsSpan(Magic.Length + NonceSize, TagSize);
            var cipher = blob.AsSpan(Magic.Length + NonceSize + TagSize);
            var result = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagSize);
            // Decrypt throws when the tag does not match, and the catch below turns that into
            // false.
            aes.Decrypt(nonce, cipher, tag, result);
            plaintext = result;
            return true;
        }
        catch (Exception)
        {
            plaintext = null;
            return false;
        }
    }

    /// <summary>
    /// This overload uses the PurposeBoundBlob format instead of the magic layout, so its blobs
    /// open only through the matching purpose overload.
    /// </summary>
    public byte[] Protect(byte[] plaintext, string purpose)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var key = GetKey(create: true)
            ?? throw new CryptographicException("macOS 키체인에서 마스터 키를 확보하지 못했다");
        return PurposeBoundBlob.Seal(key, plaintext, purpose);
    }

    public bool TryUnprotect(byte[] blob, string purpose, out byte[]? plaintext)
    {
        plaintext = null;
        try
        {
            var key = GetKey(create: false);
            // When the key is missing, this returns false without calling TryOpen, so plaintext
            // stays null.
            return key is not null && PurposeBoundBlob.TryOpen(key, blob, purpose, ref plaintext);
        }
        catch (Exception)
        {
            plaintext = null;
            return false;
        }
    }

    /// <summary>
    /// The lock serialises the read-or-create step within the process; the duplicate-item check
    /// below covers other processes.
    /// </summary>
    private byte[]? GetKey(bool create)
    {
        lock (_keyLock)
        {
            if (_key is not null)
            {
                return _key;
            }
            // A read failure other than not-found throws here and leaves _key null, so the next
            // call tries the keychain again.
            _key = ReadKey();
            if (_key is not null || !create)
            {
                return _key;
            }
            // 신규 생성: 안전 이름으로 조건부 추가 — 동시에 다른 프로세스가 먼저 넣었으면
            // DuplicateItem(-25299) 이고, 그때는 넣어진 값을 읽어 쓴다(읽기-쓰기 경합 흡수).
            var fresh = RandomNumberGenerator.GetBytes(KeySize);
            var status = AddKey(fresh);
            // Another writer won the race, so its stored key is adopted and the freshly generated
            // bytes are dropped.
            if (status == Native.ErrSecDuplicateItem)
            {
                _key = ReadKey();
                return _key;
            }
            if (status != Native.ErrSecSuccess)
            {
                throw new CryptographicException($"macOS 키체인에 마스터 키 저장 실패 (OSStatus {status})");
            }
            // The key is cached only after the add succeeds, so a cached key always matches the
            // one in the keychain.
            _key = fresh;
            return _key;
        }
    }

    /// <summary>키체인에서 마스터 키를 읽는다. 항목이 없으면 null.</summary>
    private static byte[]? ReadKey()
    {
        using var service = Native.CfString.Create(KeychainService);
        using var account = Native.CfString.Create(KeychainAccount);
        // kSecMatchLimitOne together with kSecReturnData makes result a single CFData that this
        // method must release.
        var query = Native.CreateDictionary(
            (Native.kSecClass, Native.kSecClassGenericPassword),
            (Native.kSecAttrService, service.Handle),
            (Native.kSecAttrAccount, account.Handle),
            (Native.kSecReturnData, Native.kCFBooleanTrue),
            (Native.kSecMatchLimit, Native.kSecMatchLimitOne));
        try
        {
            var status = Native.SecItemCopyMatching(query, out var result);
            if (status == Native.ErrSecItemNotFound)
            {
                return null;
            }
            if (status != Native.ErrSecSuccess)
            {
                throw new CryptographicException($"macOS 키체인 조회 실패 (OSStatus {status})");
            }
            try
            {
                // The exact length check means that a value of any other length is never used as
                // an AES-256 key.
                var length = (int)Native.CFDataGetLength(result);
                if (length != KeySize)
                {
                    // 길이가 어긋난 항목 — 다른 도구가 같은 이름으로 썼을 가능성. 쓰지 않는다.
                    throw new CryptographicException($"macOS 키체인 마스터 키 길이 이상 ({length})");
                }
                var key = new byte[length];
                // The bytes are copied out before CFRelease, because the pointer stops being valid
                // once the CFData is freed.
                Marshal.Copy(Native.CFDataGetBytePtr(result), key, 0, length);
                return key;
            }
            finally
            {
                Native.CFRelease(result);
            }
        }
        finally
        {
            Native.CFRelease(query);
        }
    }

    /// <summary>로그아웃에 준하는 정리 — 저장 마스터 키를 키체인에서 지우고 캐시도 비운다.
    /// 없음(errSecItemNotFound)은 성공으로 본다.</summary>
    public bool ForgetStoredKey()
    {
        lock (_keyLock)
        {
            // The cached copy is zeroed before the reference is dropped, so the old key bytes do
            // not linger in the array that was handed out.
            if (_key is not null)
            {
                CryptographicOperations.ZeroMemory(_key);
            }
            _key = null;
            using var service = Native.CfString.Create(KeychainService);
            using var account = Native.CfString.Create(KeychainAccount);
            var query = Native.CreateDictionary(
                (Native.kSecClass, Native.kSecClassGenericPassword),
                (Native.kSecAttrService, service.Handle),
                (Native.kSecAttrAccount, account.Handle));
            try
            {
                var status = Native.SecItemDelete(query);
                // Not-found counts as success, so calling this twice returns true both times.
                return status is Native.ErrSecSuccess or Native.ErrSecItemNotFound;
            }
            finally
            {
                Native.CFRelease(query);
            }
        }
    }

    private static int AddKey(byte[] key)
    {
        using var service = Native.CfString.Create(KeychainService);
        using var account = Native.CfString.Create(KeychainAccount);
        // The dictionary retains data through the CFType callbacks, so both releases in finally
        // are needed and are balanced.
        var data = Native.CFDataCreate(IntPtr.Zero, key, key.Length);
        var query = Native.CreateDictionary(
            (Native.kSecClass, Native.kSecClassGenericPassword),
            (Native.kSecAttrService, service.Handle),
            (Native.kSecAttrAccount, account.Handle),
            (Native.kSecValueData, data));
        try
        {
            // A null result pointer asks for no attributes back.
            return Native.SecItemAdd(query, IntPtr.Zero);
        }
        finally
        {
            Native.CFRelease(query);
            Native.CFRelease(data);
        }
    }

    /// <summary>Security/CoreFoundation P/Invoke 묶음 — .NET BCL 에 키체인 래퍼가 없어 직접
    /// 부른다. CF 타입(CFString/CFDictionary)은 관리 코드가 만든 것 전부 명시적으로 해제한다.
    /// Security 프레임워크의 kSecClass/kSecAttr* 키 상수는 "값이 CFStringRef 객체의 포인터인"
    /// 전역 변수이므로 P/Invoke export 주소에서 읽는다(NativeLibrary.GetExport + Marshal.ReadIntPtr).</summary>
    private static class Native
    {
        private const string SecurityLib = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        private static readonly IntPtr SecurityHandle =
            NativeLibrary.Load(SecurityLib);
        private static readonly IntPtr CoreFoundationHandle =
            NativeLibrary.Load(CoreFoundationLib);

        private static IntPtr ReadGlobal(IntPtr lib, string name)
            => Marshal.ReadIntPtr(NativeLibrary.GetExport(lib, name));

        /// <summary>
        /// Each of these is a global that holds a CFStringRef, so the export address is read
        /// through once to get the string.
        /// </summary>
        public static readonly IntPtr kSecClass = ReadGlobal(SecurityHandle, "kSecClass");
        public static readonly IntPtr kSecClassGenericPassword = ReadGlobal(SecurityHandle, "kSecClassGenericPassword");
        public static readonly IntPtr kSecAttrService = ReadGlobal(SecurityHandle, "kSecAttrService");
        public static readonly IntPtr kSecAttrAccount = ReadGlobal(SecurityHandle, "kSecAttrAccount");
        public static readonly IntPtr kSecReturnData = ReadGlobal(SecurityHandle, "kSecReturnData");
        public static readonly IntPtr kSecMatchLimit = ReadGlobal(SecurityHandle, "kSecMatchLimit");
        public static readonly IntPtr kSecMatchLimitOne = ReadGlobal(SecurityHandle, "kSecMatchLimitOne");
        public static readonly IntPtr kSecValueData = ReadGlobal(SecurityHandle, "kSecValueData");
        public static readonly IntPtr kCFBooleanTrue = ReadGlobal(CoreFoundationHandle, "kCFBooleanTrue");

        /// <summary>CFDictionary 의 kCFTypeDictionaryKeyCallBacks/ValueCallBacks — "주소 자체가
        /// 콜백 구조체" 인 전역이라 GetExport(주소). 미지정(Zero) 대신 정식 콜백을 써서
        /// CFDictionaryCreate 에 참조를 넘기고, 쿼리가 끝나면 위 CreateDictionary 의 참조는
        /// CFRelease 로 해제해도 딕셔너리 생성 시 retain 한 참조와 균형이 맞는다.</summary>
        private static readonly IntPtr KeyCallBacks = NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryKeyCallBacks");
        private static readonly IntPtr ValueCallBacks = NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryValueCallBacks");

        public static nint CreateDictionary(params (nint Key, nint Value)[] pairs)
        {
            // Keys and values are split into parallel arrays in the same order, which is what
            // CFDictionaryCreate expects.
            var keys = new nint[pairs.Length];
            var values = new nint[pairs.Length];
            for (var i = 0; i < pairs.Length; i++)
            {
                keys[i] = pairs[i].Key;
                values[i] = pairs[i].Value;
            }
            // The caller owns the returned dictionary and must CFRelease it.
            return CFDictionaryCreate(IntPtr.Zero, keys, values, pairs.Length, KeyCallBacks, ValueCallBacks);
        }

        public const int ErrSecSuccess = 0;
        public const int ErrSecDuplicateItem = -25299;
        public const int ErrSecItemNotFound = -25300;

        private const uint KCFStringEncodingUtf8 = 0x08000100;

        [DllImport(SecurityLib)]
        public static extern int SecItemCopyMatching(nint query, out nint result);

        [DllImport(SecurityLib)]
        public static extern int SecItemAdd(nint attributes, nint result);

        [DllImport(SecurityLib)]
        public static extern int SecItemDelete(nint query);

        [DllImport(CoreFoundationLib)]
        private static extern nint CFDictionaryCreate(
            nint allocator, nint[] keys, nint[] values, nint numValues, nint keyCallBacks, nint valueCallBacks);

        [DllImport(CoreFoundationLib)]
        public static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

        [DllImport(CoreFoundationLib)]
        public static extern nint CFDataGetLength(nint data);

        [DllImport(CoreFoundationLib)]
        public static extern nint CFDataGetBytePtr(nint data);

        [DllImport(CoreFoundationLib)]
        private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr, uint encoding);

        [DllImport(CoreFoundationLib)]
        public static extern void CFRelease(nint cf);

        /// <summary>CFStringRef 수명 관리. using 으로 감싸 블록을 벗어날 때 해제한다.</summary>
        public readonly struct CfString : IDisposable
        {
            public nint Handle { get; }
            private CfString(nint handle) => Handle = handle;
            public static CfString Create(string value)
                => new(CFStringCreateWithCString(IntPtr.Zero, value, KCFStringEncodingUtf8));
            /// <summary>
            /// A failed CFStringCreate gives a zero handle, which is skipped because
            /// CFRelease(NULL) crashes.
            /// </summary>
            public void Dispose()
            {
                if (Handle != IntPtr.Zero)
                {
                    CFRelease(Handle);
                }
            }
        }
    }
}
