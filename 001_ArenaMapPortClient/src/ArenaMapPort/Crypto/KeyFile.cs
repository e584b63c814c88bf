using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ArenaMapPort.Crypto
{
    public enum KeyFailure
    {
        None,
        Internal,
        KeyFileMissing,
        KeyFileInvalid,
        ArenaFileUnreadable,
        SizeDiffers,
        ContentDiffers
    }

    /// The shape of a spread sample: 'Blocks' blocks of 'BlockSize' bytes,
    /// first and last block at the file's ends, the rest evenly between. A
    /// file no longer than all blocks together is read whole.
    public sealed class KeySample
    {
        public KeySample(int blockSize, int blocks) { BlockSize = blockSize; Blocks = blocks; }

        public int BlockSize { get; }
        public int Blocks { get; }

        /// What is wrong with the shape, or null.
        public string Problem()
        {
            if (BlockSize < 1) return "block size " + BlockSize + " is below 1";
            if (Blocks < 1) return "block count " + Blocks + " is below 1";
            return null;
        }

        public bool ReadsWholeFile(long size) { return size <= (long)BlockSize * Blocks; }

        public long BlockOffset(long size, int i)
        {
            if (i < 0 || i >= Blocks) throw new ArgumentOutOfRangeException("i");
            if (Blocks == 1 || size <= BlockSize) return 0;
            return (size - BlockSize) * i / (Blocks - 1);
        }
    }

    /// One Arena file a wrap depends on: its path relative to the install folder and its exact size.
    public sealed class KeyFileEntry
    {
        public KeyFileEntry(string path, long size) { Path = path; Size = size; }
        public string Path { get; }
        public long Size { get; }
    }

    /// The map key wrapped under the KEK of one set of Arena files.
    public sealed class KeyWrap
    {
        public KeyWrap(string builtFor, KeySample sample, IList<KeyFileEntry> files, byte[] salt, byte[] wrappedKey, byte[] check)
        {
            BuiltFor = builtFor;
            Sample = sample;
            Files = new List<KeyFileEntry>(files).AsReadOnly();
            Salt = salt;
            WrappedKey = wrappedKey;
            Check = check;
        }

        public string BuiltFor { get; }
        public KeySample Sample { get; }
        public IReadOnlyList<KeyFileEntry> Files { get; }
        public byte[] Salt { get; }
        public byte[] WrappedKey { get; }
        public byte[] Check { get; }
    }

    /// keys/&lt;mapKey&gt;.json:
    /// { "mapKey": "...", "wraps": [ { "builtFor": "...", "sample": { "blockSize": n, "blocks": n },
    ///   "files": [ { "path": "...", "size": n } ], "salt": b64, "wrappedKey": b64, "check": b64 } ] }
    /// Salt, wrapped key and check are 32 bytes each, in base64.
    public sealed class KeyFile
    {
        KeyFile(string mapKey, IList<KeyWrap> wraps) { MapKey = mapKey; Wraps = new List<KeyWrap>(wraps).AsReadOnly(); }

        public string MapKey { get; }
        public IReadOnlyList<KeyWrap> Wraps { get; }

        /// File and folder absence and I/O errors come through as they are;
        /// content that is not a key file is a KeyFileException.
        public static KeyFile Load(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            return Parse(File.ReadAllText(path));
        }

        public static KeyFile Parse(string text)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text ?? ""))
                {
                    JsonElement root = doc.RootElement;
                    string mapKey = Str(root, "mapKey");
                    if (!Ampb.IsValidMapKey(mapKey)) throw new KeyFileException("'" + mapKey + "' is not a valid map key");
                    var wraps = new List<KeyWrap>();
                    foreach (JsonElement w in Prop(root, "wraps", JsonValueKind.Array).EnumerateArray())
                    {
                        JsonElement s = Prop(w, "sample", JsonValueKind.Object);
                        var sample = new KeySample(Prop(s, "blockSize", JsonValueKind.Number).GetInt32(), Prop(s, "blocks", JsonValueKind.Number).GetInt32());
                        string problem = sample.Problem();
                        if (problem != null) throw new KeyFileException("wrap " + wraps.Count + ": sample " + problem);
                        var files = new List<KeyFileEntry>();
                        foreach (JsonElement f in Prop(w, "files", JsonValueKind.Array).EnumerateArray())
                        {
                            long size = Prop(f, "size", JsonValueKind.Number).GetInt64();
                            string p = Str(f, "path");
                            if (size < 0 || p.Length == 0) throw new KeyFileException("wrap " + wraps.Count + ": bad file entry '" + p + "'");
                            files.Add(new KeyFileEntry(p, size));
                        }
                        if (files.Count == 0) throw new KeyFileException("wrap " + wraps.Count + " lists no files");
                        wraps.Add(new KeyWrap(Str(w, "builtFor"), sample, files, Bytes32(w, "salt"), Bytes32(w, "wrappedKey"), Bytes32(w, "check")));
                    }
                    return new KeyFile(mapKey, wraps);
                }
            }
            catch (JsonException e) { throw new KeyFileException("not valid JSON: " + e.Message, e); }
            catch (FormatException e) { throw new KeyFileException(e.Message, e); }
            catch (InvalidOperationException e) { throw new KeyFileException(e.Message, e); }
        }

        static JsonElement Prop(JsonElement o, string name, JsonValueKind kind)
        {
            JsonElement v;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out v) || v.ValueKind != kind)
                throw new KeyFileException("'" + name + "' is missing or not a " + kind.ToString().ToLowerInvariant());
            return v;
        }

        static string Str(JsonElement o, string name) { return Prop(o, name, JsonValueKind.String).GetString(); }

        static byte[] Bytes32(JsonElement o, string name)
        {
            byte[] b = Convert.FromBase64String(Str(o, name));
            if (b.Length != 32) throw new KeyFileException("'" + name + "' is " + b.Length + " bytes, 32 expected");
            return b;
        }
    }

    public sealed class KeyFileException : Exception
    {
        public KeyFileException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// A listed Arena file whose length changed between the size check and
    /// the read: an integrity signal, not an I/O failure.
    public sealed class ArenaFileChangedException : IOException
    {
        public ArenaFileChangedException(string path, long actual, long expected)
            : base("'" + path + "' is " + actual + " bytes while it is read, " + expected + " expected")
        {
            Path = path; Actual = actual; Expected = expected;
        }

        public string Path { get; }
        public long Actual { get; }
        public long Expected { get; }
    }

    /// The key-encryption key split from HKDF: AES key, MAC key, CTR nonce.
    public sealed class Kek
    {
        public Kek(byte[] enc, byte[] mac, byte[] nonce) { Enc = enc; Mac = mac; Nonce = nonce; }
        public byte[] Enc { get; }
        public byte[] Mac { get; }
        public byte[] Nonce { get; }

        public void Clear()
        {
            Array.Clear(Enc, 0, Enc.Length);
            Array.Clear(Mac, 0, Mac.Length);
            Array.Clear(Nonce, 0, Nonce.Length);
        }
    }

    /// The outcome of one key resolution, with what it read and how long it took.
    public sealed class KeyResolution
    {
        public bool Ok { get; set; }
        public byte[] MapKey { get; set; }
        public KeyFailure Cause { get; set; }
        public string Detail { get; set; }
        public string BuiltFor { get; set; }
        public string InstalledVersion { get; set; }
        public string FailedPath { get; set; }
        public long ActualSize { get; set; }
        public long ExpectedSize { get; set; }
        public int WrapIndex { get; set; }
        public long BytesListed { get; set; }
        public long BytesHashed { get; set; }
        public int FilesHashed { get; set; }
        public int Ms { get; set; }
        public string Provider { get; set; }
    }

    /// The Arena install as the key resolution sees it: paths relative to its folder.
    public interface IArenaFiles
    {
        /// The file's length, or a negative number when it does not exist.
        long Length(string relativePath);
        /// A seekable read stream.
        Stream Open(string relativePath);
    }

    public sealed class DirectoryArenaFiles : IArenaFiles
    {
        readonly string _root;

        public DirectoryArenaFiles(string installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath)) throw new ArgumentException("no install folder", "installPath");
            _root = Path.GetFullPath(installPath);
        }

        public long Length(string relativePath)
        {
            var info = new FileInfo(Resolve(relativePath));
            return info.Exists ? info.Length : -1;
        }

        public Stream Open(string relativePath)
        {
            return new FileStream(Resolve(relativePath), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        }

        /// Listed paths use '/' or '\'.
        string Resolve(string relativePath)
        {
            string rel = relativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(_root, rel);
        }
    }
}
