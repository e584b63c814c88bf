// Stand-in for the game server's utilities: JsonUtil (SPTarkov.Server.Core.Utils), ICloner
// (SPTarkov.Server.Core.Utils.Cloners) and LazyLoad<T> (SPTarkov.Server.Core.Utils.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SPTarkov.Server.Core.Utils
{
    /// <summary>System.Text.Json with the server's lenient reading (case-insensitive names, comments, trailing commas).</summary>
    public partial class JsonUtil
    {
        internal static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>Null when the file does not exist; a JsonException when it is not valid JSON for T.</summary>
        public async Task<T?> DeserializeFromFileAsync<T>(string path, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(path))
                return default;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken);
        }

        public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace SPTarkov.Server.Core.Utils.Cloners
{
    public partial interface ICloner
    {
        T? Clone<T>(T? obj);
    }

    /// <summary>A deep copy through a JSON round trip of the object's public properties.</summary>
    public partial class JsonCloner : ICloner
    {
        public T? Clone<T>(T? obj)
        {
            if (obj is null)
                return default;
            var type = obj.GetType();
            var bytes = JsonSerializer.SerializeToUtf8Bytes(obj, type, SPTarkov.Server.Core.Utils.JsonUtil.Options);
            return (T?)JsonSerializer.Deserialize(bytes, type, SPTarkov.Server.Core.Utils.JsonUtil.Options);
        }
    }
}

namespace SPTarkov.Server.Core.Utils.Json
{
    /// <summary>
    /// A value built on first read. Transformers run when the value is read, in the order they were
    /// added: with caching each transformer runs once on the cached value (one added after a read
    /// runs at the next read); without caching the factory and every transformer run on each read.
    /// </summary>
    public partial class LazyLoad<T>
    {
        private readonly Func<T?> _factory;
        private readonly bool _useCache;
        private readonly List<Func<T?, T?>> _transformers = new();
        private readonly object _sync = new();
        private T? _value;
        private bool _loaded;
        private int _applied;

        public LazyLoad(Func<T?> factory, bool useCache = true)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _useCache = useCache;
        }

        public void AddTransformer(Func<T?, T?> transformer)
        {
            ArgumentNullException.ThrowIfNull(transformer);
            lock (_sync)
                _transformers.Add(transformer);
        }

        public T? Value
        {
            get
            {
                lock (_sync)
                {
                    if (!_useCache)
                    {
                        T? fresh = _factory();
                        foreach (var transformer in _transformers)
                            fresh = transformer(fresh);
                        return fresh;
                    }
                    if (!_loaded)
                    {
                        _value = _factory();
                        _loaded = true;
                        _applied = 0;
                    }
                    for (; _applied < _transformers.Count; _applied++)
                        _value = _transformers[_applied](_value);
                    return _value;
                }
            }
        }
    }
}
