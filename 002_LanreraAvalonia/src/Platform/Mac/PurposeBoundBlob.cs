using System.Security.Cryptography;
using System.Text;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// Purpose-bound AES-GCM blob: {magic(5)}{nonce(12)}{tag(16)}{ciphertext}, with the purpose as associated
/// data, so a blob sealed for one purpose does not open under another.
/// </summary>
internal static class PurposeBoundBlob
{
    private static readonly byte[] Magic = [0x4F, 0x57, 0x50, 0x42, 0x01];
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Seal(byte[] key, byte[] plaintext, string purpose)
    {
        var blob = new byte[Magic.Length + NonceSize + TagSize + plaintext.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, blob.AsSpan(Magic.Length + NonceSize + TagSize),
            blob.AsSpan(Magic.Length + NonceSize, TagSize), Encoding.UTF8.GetBytes(purpose));
        return blob;
    }

    /// <summary>False for a blob of another layout, another purpose or a changed byte; plaintext is then left as it was.</summary>
    public static bool TryOpen(byte[] key, byte[] blob, string purpose, ref byte[]? plaintext)
    {
        if (blob is null || blob.Length < Magic.Length + NonceSize + TagSize || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            return false;
        var result = new byte[blob.Length - Magic.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(Magic.Length, NonceSize), blob.AsSpan(Magic.Length + NonceSize + TagSize),
                blob.AsSpan(Magic.Length + NonceSize, TagSize), result, Encoding.UTF8.GetBytes(purpose));
        }
        catch (CryptographicException)
        {
            return false;
        }
        plaintext = result;
        return true;
    }
}
