using System.Security.Cryptography;
using System.Text;

namespace ExtensionsCore.Encryption
{
    /// <summary>
    /// Authenticated file encryption for stored reports: AES-256-CBC, then HMAC-SHA512 over the AES
    /// key, the IV and the cipher text. The file holds IV (16 bytes), cipher text, tag (64 bytes).
    /// Key rule: the AES key is the SHA-256 of the UTF-8 cryptKey text; the HMAC key is the UTF-8
    /// authKey text itself. A changed file or a wrong key fails with a CryptographicException.
    /// </summary>
    public static class AESHMAC512
    {
        private const int IvLength = 16;
        private const int TagLength = 64;

        public static async Task SaveEncryptedFile(string path, byte[] bytes, string cryptKey, string authKey, CancellationToken cancellationToken)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(cryptKey));
            aes.GenerateIV();
            var message = aes.IV.Concat(aes.EncryptCbc(bytes, aes.IV)).ToArray();
            var tag = Tag(aes.Key, message, authKey);
            await File.WriteAllBytesAsync(path, message.Concat(tag).ToArray(), cancellationToken);
        }

        public static async Task<byte[]> LoadDecryptedFile(string path, string cryptKey, string authKey, CancellationToken cancellationToken)
        {
            var stored = await File.ReadAllBytesAsync(path, cancellationToken);
            if (stored.Length < IvLength + TagLength)
            {
                throw new CryptographicException("The encrypted file is too short.");
            }
            var message = stored.AsSpan(0, stored.Length - TagLength);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(cryptKey));
            if (!CryptographicOperations.FixedTimeEquals(Tag(aes.Key, message, authKey), stored.AsSpan(stored.Length - TagLength)))
            {
                throw new CryptographicException("The encrypted file was changed or the key is wrong.");
            }
            return aes.DecryptCbc(message.Slice(IvLength), message.Slice(0, IvLength));
        }

        private static byte[] Tag(byte[] aesKey, ReadOnlySpan<byte> message, string authKey)
        {
            return HMACSHA512.HashData(Encoding.UTF8.GetBytes(authKey), aesKey.Concat(message.ToArray()).ToArray());
        }
    }
}
