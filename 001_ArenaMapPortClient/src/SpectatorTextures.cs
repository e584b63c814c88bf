/*
 * Loads spectator texture PNGs from a folder, but only after checking them against a manifest
 * whose own SHA-256 must equal a hash supplied by the caller; it can also read the files ahead of
 * a consumer. SpectatorTexturePackage checks the manifest once in its constructor. Read then
 * checks each listed file's size and hash before returning its bytes, and adds its read and hash
 * times to totals shared across threads. SpectatorTexturePrefetch runs one background task that
 * calls Read for a fixed file order and queues the results under a byte budget. Take must ask for
 * the same names in the same order, and a mismatch cancels the whole stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ArenaMapPort.Crypto;
using Newtonsoft.Json;

namespace ArenaMapPort.Client
{
/// <summary>Shared spectator texture PNGs, verified against a hash-sealed manifest.</summary>
internal sealed class SpectatorTexturePackage
{
    /// <summary>
    /// Hash backend for the manifest and for every texture; it is chosen once in the constructor.
    /// </summary>
    private readonly ICryptoProvider _crypto;
    /// <summary>
    /// Stopwatch ticks are summed with Interlocked, so Read may run on several threads at once.
    /// </summary>
    private long _readTicks;
    private long _hashTicks;
    private sealed class Manifest { public int schema; public Entry[] files; }
    private sealed class Entry { public string file; public string sha256; public int bytes; }
    /// <summary>
    /// Entries are keyed by exact name with Ordinal comparison; since names must be lowercase hex,
    /// only exact lowercase requests find an entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _files = new Dictionary<string, Entry>(StringComparer.Ordinal);

    public SpectatorTexturePackage(byte[] manifest, string expectedHash)
        : this(manifest, expectedHash, null)
    {
    }

    public SpectatorTexturePackage(byte[] manifest, string expectedHash, ICryptoProvider crypto)
    {
        // A null provider falls back to whatever CryptoProviders.Select(null) returns.
        _crypto = crypto ?? CryptoProviders.Select(null);
        // The manifest must match the expected hash before any of its entries is trusted.
        if (manifest == null || Hash(manifest) != expectedHash)
            throw new InvalidDataException("spectator map/shared manifest mismatch");
        // Parsing happens only after the hash matched, so the JSON read is exactly the sealed
        // bytes.
        var value = JsonConvert.DeserializeObject<Manifest>(Encoding.UTF8.GetString(manifest));
        // Only schema 1 with 1 to 4096 entries is accepted; anything else fails the whole package
        // instead of loading a partial list.
        if (value == null || value.schema != 1 || value.files == null || value.files.Length == 0 || value.files.Length > 4096)
            throw new InvalidDataException("unsupported shared spectator textures");
        foreach (var file in value.files)
        {
            // Each entry needs a name of 16 lowercase hex digits, an optional -0 to -5 suffix and
            // .png, so names hold no path separators. It also needs a size from 1 byte to 128 MiB,
            // a 64-digit lowercase hex digest, and a name not seen before. One bad or duplicate
            // entry rejects the package.
            if (file == null || file.file == null || !System.Text.RegularExpressions.Regex.IsMatch(file.file, @"\A[0-9a-f]{16}(?:-[0-5])?\.png\z")
                || file.bytes <= 0 || file.bytes > 128 * 1024 * 1024 || file.sha256 == null
                || !System.Text.RegularExpressions.Regex.IsMatch(file.sha256, @"\A[0-9a-f]{64}\z")
                || _files.ContainsKey(file.file))
                throw new InvalidDataException("invalid shared spectator texture entry");
            _files.Add(file.file, file);
        }
    }

    public string HashProvider { get { return _crypto.Name; } }
    /// <summary>
    /// Converts summed ticks to milliseconds: 25,000,000 ticks at a frequency of 10,000,000 per
    /// second give 2500 ms.
    /// </summary>
    public double ReadMilliseconds { get { return Interlocked.Read(ref _readTicks) * 1000.0 / Stopwatch.Frequency; } }
    public double HashMilliseconds { get { return Interlocked.Read(ref _hashTicks) * 1000.0 / Stopwatch.Frequency; } }

    public byte[] Read(string folder, string file)
    {
        Entry entry;
        // Only names listed in the manifest can be read; a null name is refused the same way.
        if (file == null || !_files.TryGetValue(file, out entry))
            throw new InvalidDataException("unlisted spectator texture");
        string path = Path.Combine(folder, file);
        // The size on disk is compared first, so a file of the wrong length is refused without
        // being loaded into memory.
        if (new FileInfo(path).Length != entry.bytes)
            throw new InvalidDataException("damaged spectator texture: " + file);
        long reading = Stopwatch.GetTimestamp();
        byte[] bytes = File.ReadAllBytes(path);
        long verifying = Stopwatch.GetTimestamp();
        // The length is checked again on the loaded array because the file can change between the
        // size check and the read.
        bool valid = bytes.Length == entry.bytes && Hash(bytes) == entry.sha256;
        long ended = Stopwatch.GetTimestamp();
        // Timings are recorded for failed files too, before the exception is thrown.
        Interlocked.Add(ref _readTicks, verifying - reading);
        Interlocked.Add(ref _hashTicks, ended - verifying);
        if (!valid)
            throw new InvalidDataException("damaged spectator texture: " + file);
        return bytes;
    }

    private string Hash(byte[] bytes)
    {
        return HexCodec.ToHex(_crypto.Sha256(bytes, 0, bytes.Length));
    }
}

/// <summary>Reads and verifies textures ahead of the native loader in a fixed order, holding
/// up to a byte budget of ready files. The loader must take them in the same order.</summary>
internal sealed class SpectatorTexturePrefetch : IDisposable
{
    /// <summary>
    /// 48 MiB, used when the constructor receives a budget of zero or less.
    /// </summary>
    public const long DefaultBudgetBytes = 48L * 1024 * 1024;
    public const int DefaultTimeoutMs = 30000;
    /// <summary>
    /// Ten minutes: how long the worker waits with a full budget before it gives up on the
    /// consumer.
    /// </summary>
    private const int IdleLimitMs = 10 * 60 * 1000;

    private readonly SpectatorTexturePackage _package;
    private readonly string _folder;
    private readonly string[] _order;
    private readonly long _budget;
    private readonly object _gate = new object();
    /// <summary>
    /// Files already verified but not yet taken, in _order sequence; _readyBytes is the sum of
    /// their lengths, and both are touched only under _gate.
    /// </summary>
    private readonly Queue<Slot> _ready = new Queue<Slot>();
    private long _readyBytes;
    private long _waitTicks;
    private bool _started;
    private bool _complete;
    /// <summary>
    /// Set by Dispose or by an order mismatch in Take; once set, Start does nothing, the worker
    /// stops at its next check and Take throws on an empty queue.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// First failure of the worker (a Read exception or the idle timeout); Take passes it on as the
    /// inner exception.
    /// </summary>
    private Exception _error;
    private System.Threading.Tasks.Task _task;

    public SpectatorTexturePrefetch(SpectatorTexturePackage package, string folder, string[] order, long budgetBytes)
    {
        if (package == null) throw new ArgumentNullException("package");
        if (order == null) throw new ArgumentNullException("order");
        _package = package;
        _folder = folder;
        _order = order;
        _budget = budgetBytes > 0 ? budgetBytes : DefaultBudgetBytes;
    }

    public double WaitMilliseconds { get { lock (_gate) return _waitTicks * 1000.0 / Stopwatch.Frequency; } }
    public long PendingBytes { get { lock (_gate) return _readyBytes; } }
    public System.Threading.Tasks.Task Worker { get { return _task; } }

    public void Start()
    {
        lock (_gate)
        {
            // A second call, or a call after cancellation, leaves the existing task, or none, in
            // place.
            if (_started || _cancelled) return;
            _started = true;
            // LongRunning asks for a dedicated thread, since the worker can block in Monitor.Wait
            // for minutes.
            _task = System.Threading.Tasks.Task.Factory.StartNew(Run,
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskCreationOptions.LongRunning,
                System.Threading.Tasks.TaskScheduler.Default);
        }
    }

    private void Run()
    {
        try
        {
            for (int i = 0; i < _order.Length; i++)
            {
                // Since pausing needs a non-empty queue, a file larger than the budget is still
                // read. For example, with a 48 MiB budget and 40 MiB queued, a 20 MiB file is
                // queued for a total of 60 MiB, and only then does the worker pause.
                lock (_gate)
                {
                    // Pause only while unreleased slots already fill the budget.
                    while (!_cancelled && _ready.Count > 0 && _readyBytes >= _budget)
                    {
                        // Monitor.Wait releases _gate while waiting and returns false only if no
                        // pulse came within IdleLimitMs.
                        if (!Monitor.Wait(_gate, IdleLimitMs))
                        {
                            _error = new TimeoutException("the texture consumer did not come back"); Monitor.PulseAll(_gate); return;
                        }
                    }
                    if (_cancelled) return;
                }
                // Reading and hashing run outside the lock, so Take and Dispose are not blocked
                // meanwhile.
                byte[] bytes = _package.Read(_folder, _order[i]);
                lock (_gate)
                {
                    // Cancellation may have happened during the read; the bytes are then dropped,
                    // not queued.
                    if (_cancelled) return;
                    _ready.Enqueue(new Slot { File = _order[i], Bytes = bytes });
                    _readyBytes += bytes.Length;
                    Monitor.PulseAll(_gate);
                }
            }
            // Tells waiting Take calls that no more slots will come once the queue drains.
            lock (_gate) { _complete = true; Monitor.PulseAll(_gate); }
        }
        catch (Exception exc) { lock (_gate) { _error = exc; Monitor.PulseAll(_gate); } }
    }

    /// <param name="timeoutMs">Deadline covering this request's complete wait, including
    /// intermediate wakeups. Worker exceptions are passed on as inner exceptions; finished or
    /// cancelled streams are reported explicitly.</param>
    public byte[] Take(string file, int timeoutMs)
    {
        lock (_gate)
        {
            // began is taken inside the lock, so time spent waiting to enter _gate counts neither
            // toward the deadline nor toward WaitMilliseconds.
            long began = Stopwatch.GetTimestamp();
            // The finally adds this call's elapsed ticks to _waitTicks whether it returns or
            // throws.
            try
            {
                // A queued slot is still handed out after the worker failed or finished; errors
                // and completion are reported only once the queue is empty.
                while (_ready.Count == 0)
                {
                    if (_cancelled) throw new ObjectDisposedException("SpectatorTexturePrefetch");
                    if (_error != null)
                        throw new InvalidOperationException("background texture load failed (" + _error.GetType().Name
                            + ": " + _error.Message + ")", _error);
                    if (_complete) throw new InvalidOperationException("no further texture was scheduled: " + file);
                    // With timeoutMs 30000, a wakeup after 12000 ms that still finds the queue
                    // empty waits at most 18000 ms more.
                    long remaining = timeoutMs - (Stopwatch.GetTimestamp() - began) * 1000L / Stopwatch.Frequency;
                    // A wakeup must not restart the request's full timer.
                    if (remaining <= 0 || !Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue)))
                        throw new InvalidOperationException("background texture load timed out waiting for " + file);
                }

                var slot = _ready.Dequeue();
                _readyBytes -= slot.Bytes.Length;
                // Freeing bytes can bring the queue under the budget, so a paused worker is woken.
                Monitor.PulseAll(_gate);
                if (!string.Equals(slot.File, file, StringComparison.Ordinal))
                {
                    // The slot is already dequeued, so the stream cannot resume; it is cancelled,
                    // and every later Take on the empty queue throws ObjectDisposedException.
                    _cancelled = true;
                    _ready.Clear();
                    _readyBytes = 0;
                    throw new InvalidOperationException("background texture order differs: expected " + slot.File + ", asked " + file);
                }
                return slot.Bytes;
            }
            finally { _waitTicks += Stopwatch.GetTimestamp() - began; }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose does not wait for the worker; a Read already running finishes and its bytes
            // are dropped at the next cancellation check.
            _cancelled = true;
            _ready.Clear();
            _readyBytes = 0;
            Monitor.PulseAll(_gate);
        }
    }

    private struct Slot { public string File; public byte[] Bytes; }
}
}
