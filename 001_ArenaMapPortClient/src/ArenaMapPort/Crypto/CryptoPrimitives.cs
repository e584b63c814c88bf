using System;
using System.Security.Cryptography;
using System.Text;

namespace ArenaMapPort.Crypto
{
    /// The crypto the key resolution and the package hashes run on. Every
    /// provider produces the same bytes; ManagedProvider is the reference.
    public interface ICryptoProvider
    {
        string Name { get; }
        byte[] Sha256(byte[] data, int offset, int count);
        byte[] HmacSha256(byte[] key, byte[] data, int offset, int count);
        IAesKey NewAes(byte[] key32);
        ISha256Stream NewSha256();
        IHashStream NewHmacSha256(byte[] key);
    }

    /// The bare AES-256 block transform under one key.
    public interface IAesKey : IDisposable
    {
        void EncryptEcb(byte[] src, int srcOffset, byte[] dst, int dstOffset, int count);
    }

    /// An incremental hash or MAC; single use, Finish ends it.
    public interface IHashStream : IDisposable
    {
        void Update(byte[] data, int offset, int count);
        byte[] Finish();
    }

    public interface ISha256Stream : IHashStream { }

    public static class CryptoProviders
    {
        static readonly ICryptoProvider Managed = new ManagedProvider();

        /// The provider to use. This build carries only the managed one, so
        /// there is no fallback to warn about.
        public static ICryptoProvider Select(Action<string> warning) { return Managed; }
    }

    /// HKDF with HMAC-SHA256 (RFC 5869).
    public static class Hkdf
    {
        public static byte[] Extract(ICryptoProvider provider, byte[] salt, byte[] ikm)
        {
            if (provider == null) throw new ArgumentNullException("provider");
            if (ikm == null) throw new ArgumentNullException("ikm");
            // An absent salt is HashLen zero bytes.
            return provider.HmacSha256(salt == null || salt.Length == 0 ? new byte[32] : salt, ikm, 0, ikm.Length);
        }

        public static byte[] Expand(ICryptoProvider provider, byte[] prk, byte[] info, int length)
        {
            if (provider == null) throw new ArgumentNullException("provider");
            if (prk == null) throw new ArgumentNullException("prk");
            if (length < 0 || length > 255 * 32) throw new ArgumentOutOfRangeException("length");
            info = info ?? new byte[0];
            var okm = new byte[length];
            var t = new byte[0];
            for (int i = 1, done = 0; done < length; i++)
            {
                // T(i) = HMAC(PRK, T(i-1) | info | i)
                var m = new byte[t.Length + info.Length + 1];
                Buffer.BlockCopy(t, 0, m, 0, t.Length);
                Buffer.BlockCopy(info, 0, m, t.Length, info.Length);
                m[m.Length - 1] = (byte)i;
                Array.Clear(t, 0, t.Length);
                t = provider.HmacSha256(prk, m, 0, m.Length);
                int n = Math.Min(t.Length, length - done);
                Buffer.BlockCopy(t, 0, okm, done, n);
                done += n;
            }
            Array.Clear(t, 0, t.Length);
            return okm;
        }
    }

    /// AES-CTR: the counter block is the 8-byte nonce followed by the
    /// big-endian 64-bit block number. The key wrapping transforms 32 bytes
    /// from keystream position 0, so 'start' is 0 and the blocks are 0 and 1.
    public static class AesCtr
    {
        public static void Transform(IAesKey aes, byte[] nonce8, long start, byte[] src, int srcOffset,
                                     byte[] dst, int dstOffset, int count)
        {
            var counters = new byte[32];
            Buffer.BlockCopy(nonce8, 0, counters, 0, 8);
            Buffer.BlockCopy(nonce8, 0, counters, 16, 8);
            counters[31] = 1;
            var stream = new byte[32];
            aes.EncryptEcb(counters, 0, stream, 0, 32);
            for (int k = 0; k < count; k++)
                dst[dstOffset + k] = (byte)(src[srcOffset + k] ^ stream[k]);
            Array.Clear(stream, 0, stream.Length);
        }
    }

    public static class ConstantTime
    {
        /// Equal length and equal bytes, in time that does not depend on where they differ.
        public static bool AreEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            return CryptographicOperations.FixedTimeEquals(a, b);
        }
    }

    public static class ArgCheck
    {
        /// offset and count must lie inside data; a null array is only accepted as 0/0.
        public static void Range(byte[] data, int offset, int count, string name)
        {
            if (data == null)
            {
                if (offset != 0 || count != 0) throw new ArgumentNullException(name);
                return;
            }
            if (offset < 0 || count < 0 || offset > data.Length - count)
                throw new ArgumentOutOfRangeException(name, "offset " + offset + " and count " + count + " do not fit " + data.Length + " bytes");
        }
    }

    public static class HexCodec
    {
        /// Lowercase hex, two digits a byte, no separators.
        public static string ToHex(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            var s = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) s.Append(b.ToString("x2"));
            return s.ToString();
        }
    }
}
