using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ArenaMapPort.Crypto
{
    /// Turns a .amp-key and the Arena files on this machine into the bundle key,
    /// or into a structured reason why not.
    ///
    /// The key file lists, per wrap, every Arena file the wrap was built against
    /// with its exact size. A wrap applies only when all of them are there at
    /// exactly those sizes — one stat each, no reading. The first wrap that
    /// applies is unwrapped with the key HKDF'd from those files' spread-sample
    /// digests; if none unwrap, the best candidate is reported: 'ContentDiffers'
    /// when a whole matching set of sizes turned up, 'SizeDiffers' when they did
    /// not. Nothing is probed against the bundle.
    public static class KeyResolver
    {
        /// The chunk the full-read path streams through.
        const int ReadSize = 1 << 20;

        /// HKDF'd from every internal file's spread-sample digest, so no byte
        /// the key depends on leaves the machine: the .amp-key lists those
        /// files, their sizes and the samples' shape — never their bytes.
        public static byte[] KekInfo(string mapKey)
        {
            // This text is the HKDF info, binding the map key into every derived key. Changing it
            // changes every KEK, so existing key files stop unwrapping.
            return Encoding.UTF8.GetBytes("ArenaMapPort bundle key v2 " + mapKey);
        }

        /// path, size, blockSize, blocks — the identity of a content digest.
        public static byte[] SampleHeader(string path, long size, KeySample sample)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (sample == null) throw new ArgumentNullException("sample");
            using (var h = new MemoryStream())
            {
                // Each field ends in a NUL and numbers are written in invariant culture. That
                // keeps the header bytes identical on every machine and stops adjacent fields
                // running together.
                Append(h, "ArenaMapPort file sample v2");
                h.WriteByte(0);
                Append(h, path);
                h.WriteByte(0);
                Append(h, size.ToString(CultureInfo.InvariantCulture));
                h.WriteByte(0);
                Append(h, sample.BlockSize.ToString(CultureInfo.InvariantCulture));
                h.WriteByte(0);
                Append(h, sample.Blocks.ToString(CultureInfo.InvariantCulture));
                h.WriteByte(0);
                return h.ToArray();
            }
        }

        /// Header, then either every byte (small files) or the sampled blocks
        /// (large ones) — the one definition the key file was built against.
        /// 'size' is the length the digest is for; the file must still be
        /// exactly that length while it is read, whichever path is taken, so a
        /// read can never be over- or under-hashed. 'bytesRead' is what was
        /// hashed, for the deep statistics.
        public static byte[] FileDigest(Stream stream, string path, long size, KeySample sample,
                                        ICryptoProvider provider, out long bytesRead)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (sample == null) throw new ArgumentNullException("sample");
            string problem = sample.Problem();
            if (problem != null) throw new ArgumentException("sample " + problem, "sample");
            if (size < 0) throw new ArgumentOutOfRangeException("size");
            // A null provider falls back to the default selection, as everywhere in this class.
            if (provider == null) provider = CryptoProviders.Select(null);

            byte[] header = SampleHeader(path, size, sample);
            long read = 0;
            using (ISha256Stream h = provider.NewSha256())
            {
                h.Update(header, 0, header.Length);
                if (sample.ReadsWholeFile(size))
                {
                    // The buffer is one byte longer than the file, capped at ReadSize, so growth
                    // can be seen. A 0-byte file gets a 1-byte buffer; a 10-byte file gets 11. The
                    // cast is safe because the result never exceeds ReadSize.
                    var chunk = new byte[(int)Math.Min(ReadSize, size + 1)];
                    int n;
                    // 'read <= size' keeps reading after exactly 'size' bytes, so a single extra
                    // byte is caught. Even an empty file gets one read attempt.
                    while (read <= size && (n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        h.Update(chunk, 0, n);
                        read += n;
                    }
                    // Fewer bytes is vanished; more is grown — stopping here
                    // keeps to at most one chunk past the listed size.
                    if (read != size)
                        throw new ArenaFileChangedException(path, stream.CanSeek ? stream.Length : read, size);
                }
                else
                {
                    // The contract length is what must be there; any other
                    // length could change which blocks a wrap file's own
                    // sample table asks for.
                    long length = stream.Length;
                    // This is checked before any seek, because the block offsets below come from
                    // 'size', not from the actual length.
                    if (length != size) throw new ArenaFileChangedException(path, length, size);
                    var block = new byte[sample.BlockSize];
                    for (int i = 0; i < sample.Blocks; i++)
                    {
                        // Offsets depend only on the listed size and the sample shape, so both
                        // sides pick the same blocks.
                        stream.Position = sample.BlockOffset(size, i);
                        int got = 0;
                        // Read may return fewer bytes than asked for. This loops until the block
                        // is full or the stream ends.
                        while (got < block.Length)
                        {
                            int n = stream.Read(block, got, block.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                        // A short block means the file shrank while it was being sampled.
                        if (got != block.Length)
                            throw new ArenaFileChangedException(path, stream.Length, size);
                        h.Update(block, 0, got);
                        read += got;
                    }
                }
                // This counts file bytes only; the header is not included.
                bytesRead = read;
                return h.Finish();
            }
        }

        /// <summary>
        /// Opens the listed path and digests it at its listed size. The stream is closed even when
        /// the digest throws.
        /// </summary>
        public static byte[] FileDigest(IArenaFiles files, KeyFileEntry entry, KeySample sample,
                                        ICryptoProvider provider, out long bytesRead)
        {
            if (files == null) throw new ArgumentNullException("files");
            if (entry == null) throw new ArgumentNullException("entry");
            using (Stream s = files.Open(entry.Path))
                return FileDigest(s, entry.Path, entry.Size, sample, provider, out bytesRead);
        }

        /// Salt = HMAC(kMap, domain + map key + builtFor + sample shape +
        ///               every file's path and size), so relabelling a wrap or
        /// changing which files it names changes its salt and therefore its
        /// KEK — a wrap cannot be cut and pasted across key files. The files'
        /// digests are the HKDF input key material, the wrap salt its
        /// extractor salt.
        public static KeyWrap Wrap(string mapKey, byte[] kMap, string builtFor, KeySample sample,
                                   IList<KeyFileEntry> files, byte[][] fileDigests, ICryptoProvider provider = null)
        {
            Ampb.RequireKey(kMap);
            if (!Ampb.IsValidMapKey(mapKey)) throw new ArgumentException("invalid map key", "mapKey");
            if (builtFor == null) throw new ArgumentNullException("builtFor");
            if (sample == null) throw new ArgumentNullException("sample");
            string sampleProblem = sample.Problem();
            if (sampleProblem != null) throw new ArgumentException("sample " + sampleProblem, "sample");
            if (files == null) throw new ArgumentNullException("files");
            // Digests pair with files by index, so the order of 'files' is part of the key.
            if (fileDigests == null || fileDigests.Length != files.Count)
                throw new ArgumentException("one digest per file is required", "fileDigests");
            if (provider == null) provider = CryptoProviders.Select(null);

            // The IKM is the digests concatenated in listed order: three files give 96 bytes.
            var ikm = new byte[32 * files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                if (fileDigests[i] == null || fileDigests[i].Length != 32)
                    throw new ArgumentException("every file digest is 32 bytes", "fileDigests");
                Buffer.BlockCopy(fileDigests[i], 0, ikm, 32 * i, 32);
            }
            // The salt is an HMAC keyed by kMap itself. Resolve therefore cannot recompute it and
            // uses the stored wrap.Salt.
            byte[] salt = ComputeSalt(mapKey, kMap, builtFor, sample, files, provider);
            Kek kek = DeriveKek(ikm, salt, mapKey, provider);
            try
            {
                var encrypted = new byte[32];
                // AES-CTR under the KEK's encryption key and nonce. Unwrap runs the same transform
                // to decrypt.
                using (IAesKey aes = provider.NewAes(kek.Enc))
                    AesCtr.Transform(aes, kek.Nonce, 0, kMap, 0, encrypted, 0, 32);
                byte[] check = ComputeCheck(mapKey, encrypted, kek, provider);
                // Entries and sample are copied, so later changes to the caller's objects cannot
                // alter the returned wrap.
                var entries = new List<KeyFileEntry>(files.Count);
                foreach (KeyFileEntry e in files)
                    entries.Add(new KeyFileEntry(e.Path, e.Size));
                return new KeyWrap(builtFor, new KeySample(sample.BlockSize, sample.Blocks), entries,
                                   salt, encrypted, check);
            }
            finally
            {
                // KEK and IKM are wiped even when encryption throws.
                kek.Clear();
                Array.Clear(ikm, 0, ikm.Length);
            }
        }

        // ---- cryptographic core -------------------------------------------

        static byte[] ComputeSalt(string mapKey, byte[] kMap, string builtFor, KeySample sample,
                                  IList<KeyFileEntry> files, ICryptoProvider provider)
        {
            using (var s = new MemoryStream())
            {
                Append(s, "ArenaMapPort wrap salt v2");
                s.WriteByte(0);
                Append(s, mapKey);
                s.WriteByte(0);
                Append(s, builtFor);
                s.WriteByte(0);
                Append(s, sample.BlockSize.ToString(CultureInfo.InvariantCulture));
                s.WriteByte(0);
                Append(s, sample.Blocks.ToString(CultureInfo.InvariantCulture));
                s.WriteByte(0);
                foreach (KeyFileEntry e in files)
                {
                    Append(s, e.Path);
                    s.WriteByte(0);
                    Append(s, e.Size.ToString(CultureInfo.InvariantCulture));
                    // The NUL keeps "a|1","b" apart from "a","1|b": each name
                    // must end where it ends.
                    s.WriteByte(0);
                }
                byte[] m = s.ToArray();
                // The result is 32 bytes; it is stored in the wrap and fed to HKDF Extract as
                // salt.
                return provider.HmacSha256(kMap, m, 0, m.Length);
            }
        }

        /// The wrap's own key check — verified before decryption, which is
        /// also where key files differing only in their file digests tell
        /// themselves apart (a matching condition: wrap selection continues
        /// past the miss).
        static byte[] ComputeCheck(string mapKey, byte[] wrappedKey, Kek kek, ICryptoProvider provider)
        {
            using (var s = new MemoryStream())
            {
                Append(s, "ArenaMapPort wrap check v2");
                s.WriteByte(0);
                Append(s, mapKey);
                s.WriteByte(0);
                // The wrapped key is the last field, so its raw bytes need no terminator.
                s.Write(wrappedKey, 0, wrappedKey.Length);
                byte[] m = s.ToArray();
                return provider.HmacSha256(kek.Mac, m, 0, m.Length);
            }
        }

        static void Append(Stream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // ---- resolution -----------------------------------------------------

        /// The deployment-facing entry: load the .amp-key, then Resolve.
        /// Every file failure is in the result, never an exception.
        public static KeyResolution ResolveFile(string keyFilePath, string installDirectory, string installedVersion,
                                                IArenaFiles files, ICryptoProvider provider, string expectedMapKey = null)
        {
            KeyFile kf;
            try
            {
                // FileNotFound and DirectoryNotFound are IOExceptions, so they must be caught
                // before the general handler or they would report KeyFileInvalid.
                kf = KeyFile.Load(keyFilePath);
            }
            catch (FileNotFoundException fnf)
            {
                return Failure(KeyFailure.KeyFileMissing, "key file '" + keyFilePath + "' is missing", provider, fnf);
            }
            catch (DirectoryNotFoundException dnf)
            {
                return Failure(KeyFailure.KeyFileMissing, "key file '" + keyFilePath + "' is missing", provider, dnf);
            }
            catch (KeyFileException kx)
            {
                return Failure(KeyFailure.KeyFileInvalid, kx.Message, provider, kx);
            }
            catch (Exception e)
            {
                if (e is IOException || e is UnauthorizedAccessException)
                    return Failure(KeyFailure.KeyFileInvalid, "the key file cannot be read (" + e.Message + ")", provider, e);
                // Anything that is not I/O or access is reported as Internal, never rethrown.
                return Failure(KeyFailure.Internal, e.GetType().Name + ": " + e.Message, provider, e);
            }
            return Resolve(kf, installDirectory, installedVersion, files, provider, expectedMapKey);
        }

        public static KeyResolution Resolve(KeyFile keyFile, string installDirectory, string installedVersion,
                                            IArenaFiles files, ICryptoProvider provider, string expectedMapKey = null)
        {
            // Every return below measures time from here.
            long started = Stopwatch.GetTimestamp();
            ICryptoProvider p = provider ?? CryptoProviders.Select(null);
            var r = new KeyResolution();
            r.Provider = p.Name;
            r.InstalledVersion = installedVersion;
            r.WrapIndex = -1;

            try
            {
                if (keyFile == null) return Finish(r, started, KeyFailure.KeyFileInvalid, "no key file");
                // Compared ordinally; casing differences count as a different map.
                if (expectedMapKey != null && !string.Equals(expectedMapKey, keyFile.MapKey, StringComparison.Ordinal))
                    return Finish(r, started, KeyFailure.KeyFileInvalid,
                        "the key file is for '" + keyFile.MapKey + "', not for '" + expectedMapKey + "'");
                if (keyFile.Wraps.Count == 0) return Finish(r, started, KeyFailure.KeyFileInvalid, "the key file lists no wraps");
                if (files == null) return Finish(r, started, KeyFailure.Internal, "no file access was given");

                // The cache is shared across wraps, so a file listed by several wraps at the same
                // size and sample shape is hashed only once.
                var ikmCache = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                bool matched = false;
                KeyFailure lastCause = KeyFailure.None;
                string lastDetail = null;
                for (int i = 0; i < keyFile.Wraps.Count; i++)
                {
                    KeyWrap wrap = keyFile.Wraps[i];
                    // BuiltFor ends up as the last wrap tried unless one succeeds.
                    r.BuiltFor = wrap.BuiltFor;
                    KeyFailure cause; string detail, failedPath; long actual, expected;
                    if (!Applies(wrap, files, out cause, out detail, out failedPath, out actual, out expected))
                    {
                        // Only the most recent failure is kept; a later wrap's cause replaces an
                        // earlier one.
                        lastCause = cause; lastDetail = detail;
                        r.FailedPath = failedPath;
                        r.ActualSize = actual; r.ExpectedSize = expected;
                        continue;
                    }

                    byte[] ikm;
                    try { ikm = Ikm(wrap, files, p, ikmCache, r); }
                    catch (ArenaFileChangedException grew)
                    {
                        lastCause = KeyFailure.SizeDiffers; lastDetail = grew.Message;
                        r.FailedPath = grew.Path; r.ActualSize = grew.Actual; r.ExpectedSize = grew.Expected;
                        continue;
                    }
                    catch (FileReadException read)
                    {
                        // A read failure ends the whole resolution; no further wraps are tried.
                        return FinishUnreadable(r, started, read.Message, read.Path);
                    }
                    matched = true; // every size matched; a miss from here is content, not a set of sizes

                    // Clearing ikm does not touch the cache, because Ikm builds a fresh array from
                    // the cached digests.
                    Kek kek = DeriveKek(ikm, wrap.Salt, keyFile.MapKey, p);
                    byte[] kMap;
                    try { kMap = Unwrap(wrap, keyFile.MapKey, kek, p); }
                    finally { kek.Clear(); Array.Clear(ikm, 0, ikm.Length); }
                    if (kMap == null) continue; // matching condition

                    long listed = 0;
                    // BytesListed is the sum of the winning wrap's listed sizes, not the bytes
                    // actually hashed.
                    foreach (KeyFileEntry e in wrap.Files) listed += e.Size;
                    r.Ok = true; r.MapKey = kMap; r.Cause = KeyFailure.None;
                    r.WrapIndex = i; r.BuiltFor = wrap.BuiltFor;
                    r.BytesListed = listed;
                    // Clears failure fields left behind by earlier wraps that did not apply.
                    r.FailedPath = null; r.ActualSize = 0; r.ExpectedSize = 0; r.Detail = null;
                    r.Ms = Elapsed(started);
                    return r;
                }

                // No wrap resolved. The best candidate tells the cause:
                // content when a whole matching set turned up, sizes when not.
                KeyWrap best = keyFile.Wraps[keyFile.Wraps.Count - 1];
                // With no success, BuiltFor is reported from the last wrap.
                r.BuiltFor = best.BuiltFor;
                // 'matched' stays true once any wrap passed its sizes, even if later wraps failed
                // theirs.
                if (matched)
                {
                    r.FailedPath = null; r.ActualSize = 0; r.ExpectedSize = 0;
                    return Finish(r, started, KeyFailure.ContentDiffers,
                        "the Arena files have the listed sizes but do not unlock the key (another build with "
                        + "equal sizes, or modified files)");
                }
                // Only reached when every wrap failed on sizes or readability, so lastCause is
                // set.
                return Finish(r, started, lastCause, lastDetail);
            }
            catch (Exception e) { return Finish(r, started, KeyFailure.Internal, e.GetType().Name + ": " + e.Message); }
        }

        /// A wrap applies when every one of its files is present at exactly
        /// its listed size. One stat each; nothing is read.
        static bool Applies(KeyWrap wrap, IArenaFiles files, out KeyFailure cause, out string detail,
                            out string failedPath, out long actual, out long expected)
        {
            // Out values are reset so a passing wrap reports no stale failure.
            cause = KeyFailure.None; detail = null; failedPath = null; actual = 0; expected = 0;
            foreach (KeyFileEntry e in wrap.Files)
            {
                long size;
                // A negative length is read as a missing file.
                try { size = files.Length(e.Path); }
                catch (Exception x)
                {
                    // Only I/O-like errors become ArenaFileUnreadable. Others propagate to Resolve
                    // and are reported as Internal.
                    if (x is IOException || x is UnauthorizedAccessException || x is ArgumentException || x is NotSupportedException)
                    {
                        cause = KeyFailure.ArenaFileUnreadable; detail = x.Message;
                        failedPath = e.Path;
                        return false;
                    }
                    throw;
                }
                if (size < 0)
                {
                    cause = KeyFailure.ArenaFileUnreadable; detail = "the file does not exist";
                    failedPath = e.Path;
                    return false;
                }
                // The first mismatch stops the check; later files are not stat'ed.
                if (size != e.Size)
                {
                    cause = KeyFailure.SizeDiffers; failedPath = e.Path;
                    actual = size; expected = e.Size;
                    detail = "'" + e.Path + "' is " + size.ToString(CultureInfo.InvariantCulture) + " bytes, " + e.Size.ToString(CultureInfo.InvariantCulture) + " expected";
                    return false;
                }
            }
            return true;
        }

        /// The wrap's IKM: its files' digests in listed order (cached per
        /// path, size and sample shape).
        /// A file that changed between the Length probe and this read is a
        /// normal mismatch (SizeDiffers), never a crash.
        static byte[] Ikm(KeyWrap wrap, IArenaFiles files, ICryptoProvider p, Dictionary<string, byte[]> cache, KeyResolution stats)
        {
            var ikm = new byte[32 * wrap.Files.Count];
            for (int i = 0; i < wrap.Files.Count; i++)
            {
                KeyFileEntry e = wrap.Files[i];
                // The key joins path, size, block size and block count with newlines, the same
                // identity that SampleHeader hashes.
                string key = e.Path + "\n" + e.Size.ToString(CultureInfo.InvariantCulture)
                             + "\n" + wrap.Sample.BlockSize.ToString(CultureInfo.InvariantCulture)
                             + "\n" + wrap.Sample.Blocks.ToString(CultureInfo.InvariantCulture);
                byte[] d;
                if (!cache.TryGetValue(key, out d))
                {
                    long hashed;
                    try { d = FileDigest(files, e, wrap.Sample, p, out hashed); }
                    catch (ArenaFileChangedException) { throw; } // ours — an integrity signal, not I/O
                    catch (Exception x)
                    {
                        // I/O errors are rewrapped so Resolve can tell an unreadable file from a
                        // changed one.
                        if (x is IOException || x is UnauthorizedAccessException)
                            throw new FileReadException(e.Path, x.Message);
                        throw;
                    }
                    // Only successful digests are cached; a failure is retried by the next wrap.
                    cache[key] = d;
                    // Statistics count real hashing only; cache hits add nothing.
                    stats.FilesHashed++;
                    stats.BytesHashed += hashed;
                }
                Buffer.BlockCopy(d, 0, ikm, 32 * i, 32);
            }
            return ikm;
        }

        sealed class FileReadException : Exception
        {
            public FileReadException(string path, string reason) : base(reason) { Path = path; }
            public string Path { get; private set; }
        }

        static KeyResolution FinishUnreadable(KeyResolution r, long started, string reason, string path)
        {
            // A null path keeps any FailedPath already recorded.
            r.FailedPath = path ?? r.FailedPath;
            return Finish(r, started, KeyFailure.ArenaFileUnreadable, reason);
        }

        static KeyResolution Finish(KeyResolution r, long started, KeyFailure cause, string detail)
        {
            r.Ok = false; r.MapKey = null; r.Cause = cause; r.Detail = detail;
            r.BytesListed = 0; // a failed resolution hashed what it hashed
            r.Ms = Elapsed(started);
            return r;
        }

        /// <summary>
        /// This builds a fresh result; Ms stays 0 because no resolution was timed.
        /// </summary>
        static KeyResolution Failure(KeyFailure cause, string detail, ICryptoProvider provider, Exception ex)
        {
            return new KeyResolution { Cause = cause, Detail = detail, WrapIndex = -1,
                                       Provider = provider == null ? null : provider.Name };
        }

        public static Kek DeriveKek(byte[] ikm, byte[] salt, string mapKey, ICryptoProvider provider)
        {
            if (ikm == null) throw new ArgumentNullException("ikm");
            if (salt == null) throw new ArgumentNullException("salt");
            if (provider == null) provider = CryptoProviders.Select(null);
            byte[] prk = Hkdf.Extract(provider, salt, ikm);
            // 72 bytes of output: 0–31 are the AES key, 32–63 the MAC key, 64–71 the CTR nonce.
            byte[] okm = Hkdf.Expand(provider, prk, KekInfo(mapKey), 32 + 32 + 8);
            var kek = new byte[32];
            var mac = new byte[32];
            var nonce = new byte[8];
            Buffer.BlockCopy(okm, 0, kek, 0, 32);
            Buffer.BlockCopy(okm, 32, mac, 0, 32);
            Buffer.BlockCopy(okm, 64, nonce, 0, 8);
            // Only the split copies inside the Kek survive; the intermediate arrays are wiped.
            Array.Clear(prk, 0, prk.Length);
            Array.Clear(okm, 0, okm.Length);
            return new Kek(kek, mac, nonce);
        }

        /// The key check is verified first. A wrong check is the normal way
        /// to learn you have the wrong files — wrap selection continues —
        /// and checking before decrypting keeps a wrong IKM from ever
        /// producing bytes that are close to the key.
        public static byte[] Unwrap(KeyWrap wrap, string mapKey, Kek kek, ICryptoProvider provider)
        {
            if (wrap == null) throw new ArgumentNullException("wrap");
            if (kek == null) throw new ArgumentNullException("kek");
            if (provider == null) provider = CryptoProviders.Select(null);
            // The comparison's timing does not depend on where the check bytes differ.
            if (!ConstantTime.AreEqual(ComputeCheck(mapKey, wrap.WrappedKey, kek, provider), wrap.Check))
                return null;
            var key = new byte[32];
            using (IAesKey aes = provider.NewAes(kek.Enc))
                AesCtr.Transform(aes, kek.Nonce, 0, wrap.WrappedKey, 0, key, 0, 32);
            return key;
        }

        /// Integer milliseconds, measured in the stopwatch's own frequency.
        static int Elapsed(long started)
        {
            // Multiplying before dividing keeps sub-second precision: 2,500,000 ticks at
            // 10,000,000 Hz gives 250 ms. The cast truncates.
            return (int)((Stopwatch.GetTimestamp() - started) * 1000 / Stopwatch.Frequency);
        }
    }
}
