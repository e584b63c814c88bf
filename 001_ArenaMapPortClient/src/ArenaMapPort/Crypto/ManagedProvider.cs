/*
 * Implements the crypto provider interface with .NET's System.Security.Cryptography: one-shot
 * SHA-256 and HMAC-SHA256, an AES-256 key that exposes raw block encryption, and incremental hash
 * streams. A hash stream takes any number of Update calls, and then one Finish that returns the
 * digest and disposes the stream.
 */
using System;
using System.Security.Cryptography;

namespace ArenaMapPort.Crypto
{
    /// The always-available provider: .NET's managed crypto, the pure-C#
    /// reference. Every other provider must produce the same bytes.
    internal sealed class ManagedProvider : ICryptoProvider
    {
        /// <summary>
        /// Passed to ComputeHash when data is null, and used as the zero-length final block in
        /// Finish.
        /// </summary>
        static readonly byte[] Empty = new byte[0];

        public string Name { get { return "managed"; } }

        public byte[] Sha256(byte[] data, int offset, int count)
        {
            ArgCheck.Range(data, offset, count, "data");
            using (SHA256 h = SHA256.Create())
                return h.ComputeHash(data ?? Empty, offset, count);
        }

        public byte[] HmacSha256(byte[] key, byte[] data, int offset, int count)
        {
            if (key == null) throw new ArgumentNullException("key");
            ArgCheck.Range(data, offset, count, "data");
            using (var mac = new HMACSHA256(key))
                return mac.ComputeHash(data ?? Empty, offset, count);
        }

        public IAesKey NewAes(byte[] key32)
        {
            if (key32 == null || key32.Length != 32) throw new ArgumentException("an AES-256 key is 32 bytes", "key32");
            return new ManagedAesKey(key32);
        }

        public ISha256Stream NewSha256() { return new ManagedHashStream(SHA256.Create()); }
        /// <summary>
        /// The throw expression rejects a null key before an HMACSHA256 is built around it.
        /// </summary>
        public IHashStream NewHmacSha256(byte[] key) { return new ManagedHashStream(new HMACSHA256(key ?? throw new ArgumentNullException("key"))); }

        /// Raw AES block transform with a fixed key — the unit the CTR path
        /// keystreams from. The key is kept as bytes and dropped by Dispose.
        sealed class ManagedAesKey : IAesKey
        {
            Aes _aes;
            ICryptoTransform _enc;

            public ManagedAesKey(byte[] key)
            {
                _aes = Aes.Create();
                // ECB without padding makes each 16-byte input block produce exactly one output
                // block, with nothing buffered or appended.
                _aes.Mode = CipherMode.ECB;
                _aes.Padding = PaddingMode.None;
                // The clone means the caller can clear its own key array afterwards without
                // touching this key.
                _aes.Key = (byte[])key.Clone();
                _enc = _aes.CreateEncryptor();
            }

            public void EncryptEcb(byte[] src, int srcOffset, byte[] dst, int dstOffset, int count)
            {
                if (_enc == null) throw new ObjectDisposedException("IAesKey");
                ArgCheck.Range(src, srcOffset, count, "src");
                ArgCheck.Range(dst, dstOffset, count, "dst");
                // Only whole blocks are accepted: a count of 32 passes and 20 throws. A count of 0
                // returns before the transform is called.
                if ((count & 15) != 0) throw new ArgumentException("count must be a multiple of 16", "count");
                if (count == 0) return;
                int n = _enc.TransformBlock(src, srcOffset, count, dst, dstOffset);
                // TransformBlock reports how many bytes it wrote, so a short write is raised as an
                // error rather than leaving part of dst stale.
                if (n != count) throw new CryptographicException("AES transformed " + n + " of " + count + " bytes");
            }

            public void Dispose()
            {
                // Nulling the fields makes a second Dispose harmless and makes any later
                // EncryptEcb throw ObjectDisposedException.
                if (_enc != null) { _enc.Dispose(); _enc = null; }
                if (_aes != null) { _aes.Dispose(); _aes = null; }
            }
        }

        sealed class ManagedHashStream : ISha256Stream, IHashStream
        {
            HashAlgorithm _h;

            public ManagedHashStream(HashAlgorithm h) { _h = h; }

            public void Update(byte[] data, int offset, int count)
            {
                if (_h == null) throw new ObjectDisposedException("IHashStream");
                ArgCheck.Range(data, offset, count, "data");
                // A zero-length update is skipped. Passing a null output buffer hashes the bytes
                // without copying them anywhere.
                if (count > 0) _h.TransformBlock(data, offset, count, null, 0);
            }

            public byte[] Finish()
            {
                if (_h == null) throw new ObjectDisposedException("IHashStream");
                _h.TransformFinalBlock(Empty, 0, 0);
                // The digest is copied before Dispose releases the algorithm that holds it.
                byte[] d = (byte[])_h.Hash.Clone();
                // Disposing here limits each stream to one digest: any Update or Finish after this
                // throws ObjectDisposedException.
                Dispose();
                return d;
            }

            public void Dispose()
            {
                if (_h != null) { _h.Dispose(); _h = null; }
            }
        }
    }
}
