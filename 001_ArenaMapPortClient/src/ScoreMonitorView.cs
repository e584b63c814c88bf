/*
 * Draws a mode plugin's score, clock and alive counts on the score monitor props of the loaded
 * map, for as long as a claim is held in ScoreMonitors.Hub. Install binds the settings, creates
 * the hub with three delegates over this class's volatile flags, and hooks scene load and unload.
 * Loading a map's scripts scene records which monitor rows can show a face, and unloading it tears
 * everything down. Tick, run from outside once per frame, drives the developer demo, copies the
 * hub's log, takes a snapshot whenever the hub's version moves, and starts or ends a claim.
 * Advance then loads sprites, builds a few props per frame and repaints when the claim data or the
 * clock's second changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using ArenaMapPort.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Transform = UnityEngine.Transform;
using Color = UnityEngine.Color;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Puts a mode plugin's score on the props of the map's score monitors.
    /// One world-space canvas child is mounted under every active prop of the
    /// map's usable monitor rows, posed by <c>ArenaScoreMonitorMount</c>. The
    /// child is one 1930 x 1163 unit RectTransform filled with the layout's
    /// elements (plates, the blocks of each team's colour, TMP text, and the
    /// toggle columns); destroying the child leaves the prop untouched.
    ///
    /// What is drawn comes from <see cref="ScoreMonitors.Hub"/>, filled by the
    /// mode plugin through its claim. Without a claim the monitors stay dark,
    /// unless the developer "developer-demo" cycle is on; a plugin's claim
    /// takes the monitors over from it.
    ///
    /// Sprites load on demand from the monitors folder next to this DLL
    /// (<c>*.png</c>); a missing file leaves that element out.
    /// </summary>
    internal static class ScoreMonitorView
    {
        /// <summary>
        /// The values of the "Demo" setting. TickDemo runs the scripted cycle only while this is
        /// Cycle and a raid is loaded.
        /// </summary>
        private enum DemoMode { Off, Cycle }

        private const string Tag = "[Monitors]";

        // Per-frame budgets for building props and loading sprites.
        private const int BuildPerFrame = 3;
        /// <summary>
        /// PrepareAssets decodes at most this many PNGs per Tick, so a claim whose faces need N
        /// sprites that are not yet cached waits N frames before any prop is built.
        /// </summary>
        private const int SpritesPerFrame = 1;
        /// <summary>
        /// BuildSome checks this only after a build, so one frame can run over it by the cost of
        /// one prop. BuildPerFrame caps the count at 3 either way.
        /// </summary>
        private const float BuildBudgetMs = 6f;
        // Props not found this long after the claim and the last scene activity
        // are given up with a warning.
        private const float PendingTimeoutSeconds = 20f;
        /// <summary>
        /// When some pending prop cannot be found, BuildSome skips every call until this much real
        /// time has passed. The wait covers the whole pending list.
        /// </summary>
        private const float RetrySeconds = 0.5f;

        // The developer cycle, run as the "developer-demo" holder while no
        // other claim holds the monitors.
        private const float DemoStepSeconds = 0.1f;
        /// <summary>
        /// After hub.Claim refuses the demo by returning 0, TickDemo waits this long instead of
        /// DemoStepSeconds before it tries again.
        /// </summary>
        private const float DemoRefusedSeconds = 5f;
        private const string DemoOwner = "developer-demo";

        // How far in front of the mount pose the surface floats, in prop units.
        private const float LiftDefault = 0.01f;
        /// <summary>
        /// LiftMin and LiftMax form the AcceptableValueRange of the ScreenLift setting.
        /// </summary>
        private const float LiftMin = 0f;
        private const float LiftMax = 0.03f;

        // Grey of an unlit toggle cell when its sprite is missing.
        private const float DarkToggle = 0.16f;

        /// <summary>
        /// These entries are bound once in Install. _lift and _demo are read again on each use, so
        /// changes to them take effect while a raid runs.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _lift;
        private static ConfigEntry<DemoMode> _demo;
        /// <summary>
        /// A copy of _enabled.Value, kept current by SettingChanged. The hub reads it through its
        /// delegate instead of touching the config entry.
        /// </summary>
        private static volatile bool _enabledFlag;

        /// <summary>
        /// Set on the first Install call, even if that call then fails. It makes Install run once
        /// and lets Tick work.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// The hub reads this flag through a delegate. It is set when a map's scripts scene loads
        /// and cleared when that scene unloads.
        /// </summary>
        private static volatile bool _raidLoaded;
        /// <summary>
        /// The number of usable rows of the loaded map, reported to the hub. OnSceneLoaded writes
        /// it before _raidLoaded, so a reader that sees the raid as loaded also sees its count.
        /// </summary>
        private static volatile int _usable;

        // The map of the loaded raid.
        private static ArenaMapDescriptor _map;
        // Rows of that map that can show a face.
        private static ArenaScoreMonitor[] _usableRows;
        // The map the monitors were built for.
        private static ArenaMapDescriptor _builtFor;

        /// <summary>
        /// The hub state as of _seenVersion. Present turns it into a frame, and Advance reads its
        /// clock mode and seconds.
        /// </summary>
        private static ScoreMonitorSnapshot _snap;
        /// <summary>
        /// Reset to -1 at raid end, so the next Tick takes a snapshot unless the hub's version is
        /// also -1.
        /// </summary>
        private static int _seenVersion = -1;
        /// <summary>
        /// int.MinValue never equals a value from ClockSecond or the -1 used when there is no timer
        /// face, so the first Advance after a claim begins always presents.
        /// </summary>
        private static int _clockSecond = int.MinValue;

        // Main-thread state, driven by Tick.
        private static readonly List<Monitor> _built = new List<Monitor>();
        private static readonly List<ArenaScoreMonitor> _pending = new List<ArenaScoreMonitor>();
        private static int _claim;                // the claim being drawn; 0 = none
        private static int _failedClaim;          // a claim that faulted; not retried
        private static int _timerCount;           // built monitors of the timer face
        /// <summary>
        /// Set by the catch in Tick. Teardown in that same catch clears it again together with
        /// _claim, so it is _failedClaim that keeps the faulted claim from being rebuilt.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// The real time of BeginClaim. BuildSome gives up on missing props only when this time and
        /// _sceneActivityAt are both more than PendingTimeoutSeconds old.
        /// </summary>
        private static float _claimedAt;
        private static float _nextRetry;
        /// <summary>
        /// Refreshed by the load of any owned scene, so scenes that keep arriving additively push
        /// back the pending timeout.
        /// </summary>
        private static float _sceneActivityAt;
        /// <summary>
        /// The lift last written to the roots. NaN never equals a setting value, but Build sets
        /// this before any AdjustLift call can read it.
        /// </summary>
        private static float _liftApplied = float.NaN;
        private static bool _pendingWarned;

        // The claim started or changed since the last apply: push clock text
        // immediately (its second may not move for a while).
        private static bool _presentDirty;

        // Assets loaded on demand for the faces being built.
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Textures are kept so DisposeAssets can destroy them. Like _sprites and _missing, they
        /// outlive claims and are cleared only when the raid ends.
        /// </summary>
        private static readonly List<Texture2D> _textures = new List<Texture2D>();
        /// <summary>
        /// Names whose load failed. They are not queued again until DisposeAssets clears this set,
        /// and PrepareAssets warns about them once per raid.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Null means the list of sprites to load has not been worked out for the current claim.
        /// BeginClaim and DisposeAssets reset it.
        /// </summary>
        private static Queue<string> _spriteQueue;
        private static bool _assetsReady;
        private static bool _missingWarned;
        private static TMP_FontAsset _font;
        /// <summary>
        /// Makes ResolveFont run once per raid, even when it finds no font.
        /// </summary>
        private static bool _fontTried;
        private static string _folder;

        // Developer demo state.
        private static int _demoClaim;
        /// <summary>
        /// The next Time.time at which TickDemo steps. Being game time, it follows the game's time
        /// scale.
        /// </summary>
        private static float _nextDemo;
        private static float _demoStart;

        /// <summary>
        /// Runs once. It binds the three settings, installs the hub over the volatile flags and
        /// subscribes to scene events. Any exception is logged and not thrown.
        /// </summary>
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                var config = Plugin.Instance.Settings;
                _enabled = config.Bind("Monitors", "Enabled", true,
                    "Lets a mode plugin (ArenaMode) show its score, time and alive " +
                    "counts on the active TV props of the map (ScoreMonitors.Claim). " +
                    "Off: a claim is refused. Next claim.");
                _lift = config.Bind("Monitors", "ScreenLift", LiftDefault,
                    new ConfigDescription(
                        "How far in front of Arena's mount pose each monitor surface floats, " +
                        "in units of its TV prop (towards the reader). Arena's canvas plane lies " +
                        "0.0071 behind the TV's opaque screen quad, so below that the TV stays " +
                        "dark (the negative control of the host check); 0.0075 to 0.03 works, " +
                        "0.0100 clears the quad by 9 mm at prop scale 3 and stays inside the " +
                        "bezel ring. Live.",
                        new AcceptableValueRange<float>(LiftMin, LiftMax)));
                _demo = config.Bind("Monitors", "Demo", DemoMode.Off,
                    "Developer test: show a scripted 70 s cycle (score digit widths, teams of 5 and 16, " +
                    "a countdown and a count-up, the result) on the monitors of an owned raid without a " +
                    "mode plugin; the claim is owned by 'developer-demo' and a plugin's claim takes it over. Cycle starts it, Off stops it. Live.");
                _enabledFlag = _enabled.Value;
                _enabled.SettingChanged += delegate { _enabledFlag = _enabled.Value; };

                // The hub gets only getters. It learns of the raid, the usable row count and the
                // enabled setting by calling back into these fields.
                ScoreMonitors.Hub = new ScoreMonitorHub(
                    () => _raidLoaded, () => _usable, () => _enabledFlag);

                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " the score monitors could not be installed (" +
                                      e.GetType().Name + ": " + e.Message + "); the TVs stay dark");
            }
        }

        /// <summary>
        /// Any owned scene refreshes the activity time, but only a scene that MapForScriptsScene
        /// maps to a map replaces _map and its usable rows. Other scenes leave the raid state as it
        /// is.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                if (ArenaMapRaid.IsOwnedScene(scene.name)) _sceneActivityAt = Time.realtimeSinceStartup;
                var map = ArenaMapRaid.MapForScriptsScene(scene.name);
                if (map == null) return;
                _map = map;
                _usableRows = ScoreMonitorModel.UsableRows(map.ScoreMonitors);
                _usable = _usableRows.Length;
                _raidLoaded = true;
                Plugin.Log.LogDebug(Tag + " " + map.Key + ": " + _usable + " of " +
                                    map.ScoreMonitors.Length + " monitor row(s) can show a face");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " reading the monitors of the map failed (" +
                                      e.GetType().Name + ": " + e.Message + "); the TVs stay dark");
            }
        }

        /// <summary>
        /// Reacts only to the unload of a map's scripts scene. Teardown destroys the built roots
        /// before DisposeAssets destroys the sprites they show, and the hub reset follows. Clearing
        /// _seenVersion and _failedClaim lets the next raid treat any claim as new, even one with a
        /// reused number.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            try
            {
                if (ArenaMapRaid.MapForScriptsScene(scene.name) == null) return;
                _raidLoaded = false;
                _usable = 0;
                Teardown("raid ended", destroy: true);
                DisposeAssets();
                ScoreMonitors.Hub.ResetForNewRaid();
                _map = null;
                _usableRows = null;
                _demoClaim = 0;
                _seenVersion = -1;
                _failedClaim = 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " the end of the raid could not be handled cleanly (" +
                                      e.GetType().Name + ": " + e.Message + ")");
            }
        }

        /// <summary>
        /// Does nothing when no raid is loaded and no claim is drawn or held by the demo. Otherwise
        /// it steps the demo, forwards the hub's log lines as debug lines, takes a snapshot if the
        /// hub's version changed, and advances the current claim. Any exception stops the current
        /// claim until a different claim number arrives.
        /// </summary>
        internal static void Tick()
        {
            if (!_installed || (!_raidLoaded && _claim == 0 && _demoClaim == 0)) return;
            try
            {
                var hub = ScoreMonitors.Hub;
                // Runs before the version read below, so a version change caused by the demo's
                // writes is seen in this same Tick.
                TickDemo(hub);
                if (hub.HasLog)
                {
                    string[] lines = hub.DrainLog();
                    if (lines != null)
                        foreach (string line in lines) Plugin.Log.LogDebug(Tag + " " + line);
                }
                int version = hub.Version;
                if (version != _seenVersion)
                {
                    _seenVersion = version;
                    _snap = hub.Snapshot();
                    // There are three cases. A released hub (claim 0) tears down what is drawn. A
                    // new claim number that has not faulted begins that claim. The same claim with
                    // new data only marks the frame dirty. For example, if claim 3 raises a score,
                    // only _presentDirty is set.
                    if (_snap.Claim == 0)
                    {
                        if (_claim != 0) Teardown("released", destroy: true);
                    }
                    else if (_snap.Claim != _claim && _snap.Claim != _failedClaim)
                    {
                        BeginClaim(in _snap);
                    }
                    _presentDirty = true;
                }
                // When a claim has failed, no assets are loaded and nothing is built or repainted
                // until a new claim arrives.
                if (_claim == 0 || _failed) return;
                Advance();
            }
            catch (Exception e)
            {
                _failed = true;
                // A fault inside BeginClaim can come before _claim is set, so the snapshot's claim
                // is used as the one to skip.
                _failedClaim = _claim != 0 ? _claim : _snap.Claim;
                Plugin.Log.LogWarning(Tag + " the score monitors stopped for this claim (" +
                                      e.GetType().Name + ": " + e.Message + ")");
                try { Teardown("failure", destroy: true); } catch { }
            }
        }

        /// <summary>
        /// Works in order: assets, then building, then lift, then repaint. Nothing is built until
        /// every queued sprite has been tried, so no element is left out only because its sprite
        /// was still queued. Score and alive faces repaint only when the hub's version moves. A
        /// timer face also repaints once per new clock second.
        /// </summary>
        private static void Advance()
        {
            if (!_assetsReady)
            {
                PrepareAssets();
                if (!_assetsReady) return;
            }
            if (_pending.Count > 0) BuildSome();
            if (_built.Count == 0) return;

            AdjustLift();

            // With no timer face built, second is -1 and only _presentDirty can trigger Present.
            int second = _timerCount > 0
                ? ScoreMonitorModel.ClockSecond(_snap.ClockMode, _snap.ClockSeconds, Time.time)
                : -1;
            if (_presentDirty || (_timerCount > 0 && second != _clockSecond))
            {
                _presentDirty = false;
                _clockSecond = second;
                Present();
            }
        }

        /// <summary>
        /// Keeps the existing monitors when they were built for the current map and some are built
        /// or pending. A plugin that takes over from the demo therefore only repaints them.
        /// Otherwise it tears down and queues every usable row. Resetting _assetsReady and
        /// _spriteQueue makes PrepareAssets check the sprites for the rows now pending. Names
        /// already cached or known missing are skipped.
        /// </summary>
        private static void BeginClaim(in ScoreMonitorSnapshot snap)
        {
            if (_builtFor == null || _builtFor != _map ||
                (_built.Count == 0 && _pending.Count == 0))
            {
                Teardown("new claim", destroy: true);
                _builtFor = _map;
                if (_usableRows != null) _pending.AddRange(_usableRows);
            }
            _claim = snap.Claim;
            _failed = false;
            _pendingWarned = false;
            _claimedAt = Time.realtimeSinceStartup;
            _nextRetry = 0f;
            _assetsReady = false;
            _spriteQueue = null;
            _clockSecond = int.MinValue;
            Plugin.Log.LogDebug(Tag + " claim " + snap.Claim + " by '" + snap.Owner +
                                "': " + _built.Count + " built, " + _pending.Count + " to build on " +
                                (_map != null ? _map.Key : "?"));
        }

        /// <summary>
        /// Empties both lists, drops the claim and tells the hub nothing is built. The sprite and
        /// font caches are kept for the next claim of the raid. It logs only when a claim had built
        /// monitors.
        /// </summary>
        private static void Teardown(string why, bool destroy)
        {
            int built = _built.Count;
            if (destroy)
            {
                foreach (var m in _built)
                {
                    if (m.Root != null) UnityEngine.Object.Destroy(m.Root);
                }
            }
            _built.Clear();
            _pending.Clear();
            _timerCount = 0;
            _builtFor = null;
            ScoreMonitors.Hub.BuiltCount = 0;
            if (_claim != 0 && built > 0)
                Plugin.Log.LogDebug(Tag + " " + built + " monitor(s) removed (" + why + ")");
            _claim = 0;
            _failed = false;
        }

        // ---- Assets ----

        private static void PrepareAssets()
        {
            if (!_fontTried) ResolveFont();

            if (_spriteQueue == null)
            {
                _spriteQueue = new Queue<string>();
                var names = new List<string>();
                var faces = new HashSet<ScoreMonitorFace>();
                foreach (var row in _pending) faces.Add(ScoreMonitorLayout.FaceOf(row.ArenaType));
                foreach (var face in faces)
                {
                    foreach (string name in ScoreMonitorLayout.SpritesOf(face))
                        if (!names.Contains(name)) names.Add(name);
                }
                foreach (string name in names)
                    if (!_sprites.ContainsKey(name) && !_missing.Contains(name))
                        _spriteQueue.Enqueue(name);
            }

            for (int i = 0; i < SpritesPerFrame && _spriteQueue.Count > 0; i++)
                LoadSprite(_spriteQueue.Dequeue());
            if (_spriteQueue.Count > 0) return;

            _assetsReady = true;
            if (_missing.Count > 0 && !_missingWarned)
            {
                _missingWarned = true;
                var list = new List<string>(_missing);
                list.Sort(StringComparer.Ordinal);
                Plugin.Log.LogWarning(Tag + " " + list.Count + " monitor sprite(s) are missing or unreadable in '" +
                                      MonitorsFolder() + "' (" + string.Join(", ", list.ToArray()) + "); " +
                                      "the faces draw as plain colour blocks and text without them");
            }
        }

        /// <summary>
        /// Cached after the first call. If the assembly location has no directory part, the ??
        /// makes this the relative path "monitors".
        /// </summary>
        private static string MonitorsFolder()
        {
            if (_folder == null)
            {
                _folder = Path.Combine(Path.GetDirectoryName(typeof(ScoreMonitorView).Assembly.Location) ?? "", "monitors");
            }
            return _folder;
        }

        /// <summary>
        /// A name not in the layout's sprite table, a file that cannot be read or decoded, or a
        /// size other than the table's all end in the catch. The catch destroys the partly made
        /// texture and records the name as missing, so the element is left out like an absent file.
        /// markNonReadable drops the CPU copy of the pixels once they are uploaded.
        /// </summary>
        private static void LoadSprite(string name)
        {
            Texture2D tex = null;
            try
            {
                ScoreMonitorSprite spec;
                if (!ScoreMonitorLayout.TryGetSprite(name, out spec))
                    throw new InvalidDataException("not in the sprite table of the layout");
                string path = Path.Combine(MonitorsFolder(), name + ".png");
                var watch = Stopwatch.StartNew();
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                {
                    name = "ArenaMapPort_Monitor_" + name
                };
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), markNonReadable: true))
                    throw new InvalidDataException("the PNG could not be decoded");
                if (tex.width != spec.Width || tex.height != spec.Height)
                    throw new InvalidDataException("the PNG is " + tex.width + " x " + tex.height +
                                                   ", the layout expects " + spec.Width + " x " + spec.Height);
                float border = spec.Border;
                // The same border on all four sides gives the 9-slice used by elements marked
                // Sliced. 100 pixels per unit matches the canvas's referencePixelsPerUnit set in
                // Build.
                var s = Sprite.Create(tex, new Rect(0f, 0f, spec.Width, spec.Height),
                                      new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                                      new Vector4(border, border, border, border));
                s.name = "ArenaMapPort_Monitor_" + name;
                _textures.Add(tex);
                _sprites[name] = s;
                Plugin.Log.LogDebug(Tag + " sprite " + name + " " + spec.Width + " x " + spec.Height +
                                    " loaded in " + watch.Elapsed.TotalMilliseconds.ToString("F1") + " ms");
            }
            catch (Exception e)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                _missing.Add(name);
                Plugin.Log.LogDebug(Tag + " sprite " + name + " unavailable (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        // A UI TMP font for the monitor text: Bender Normal first, then any
        // Bender, then the first listed UI font, then TMP's default font.
        private static void ResolveFont()
        {
            _fontTried = true;
            TMP_FontAsset best = null, bender = null, any = null;
            try
            {
                foreach (TMP_FontAsset f in Resources.LoadAll<TMP_FontAsset>("UI/Fonts"))
                {
                    if (f == null) continue;
                    string n = f.name;
                    if (n.IndexOf("DON'T USE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("Overlay", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (any == null) any = f;
                    if (n.IndexOf("Bender", StringComparison.OrdinalIgnoreCase) >= 0 && bender == null) bender = f;
                    if (n.IndexOf("Bender Normal", StringComparison.OrdinalIgnoreCase) >= 0 && best == null) best = f;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug(Tag + " the UI fonts could not be listed (" + e.GetType().Name + ": " + e.Message + ")");
            }
            _font = best ?? bender ?? any ?? TMP_Settings.defaultFontAsset;
            if (_font == null)
            {
                Plugin.Log.LogWarning(Tag + " no TextMeshPro font is available; the monitors draw without text");
                return;
            }
            Plugin.Log.LogDebug(Tag + " font '" + _font.name + "'");
        }

        /// <summary>
        /// Called only at raid end, after Teardown has destroyed every root that showed these
        /// sprites. Clearing _fontTried makes the next raid look for a font again.
        /// </summary>
        private static void DisposeAssets()
        {
            foreach (var s in _sprites.Values)
                if (s != null) UnityEngine.Object.Destroy(s);
            foreach (var t in _textures)
                if (t != null) UnityEngine.Object.Destroy(t);
            _sprites.Clear();
            _textures.Clear();
            _missing.Clear();
            _spriteQueue = null;
            _assetsReady = false;
            _missingWarned = false;
            _font = null;
            _fontTried = false;
        }

        // ---- Building ----

        private static void BuildSome()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextRetry) return;
            var watch = Stopwatch.StartNew();
            int built = 0, skippedInactive = 0;
            bool anyRetry = false;
            for (int i = _pending.Count - 1; i >= 0 && built < BuildPerFrame; i--)
            {
                var row = _pending[i];
                Transform prop;
                if (!TryFindProp(row, out prop)) { anyRetry = true; continue; }

                _pending.RemoveAt(i);
                if (!prop.gameObject.activeInHierarchy) { skippedInactive++; continue; }

                _built.Add(Build(row, prop));
                built++;
                if (watch.Elapsed.TotalMilliseconds > BuildBudgetMs) break;
            }
            if (built > 0 || skippedInactive > 0)
            {
                ScoreMonitors.Hub.BuiltCount = _built.Count;
                _presentDirty = true;
                Plugin.Log.LogDebug(Tag + " built " + built + " monitor(s) in " +
                                    watch.Elapsed.TotalMilliseconds.ToString("F1") + " ms (" + _built.Count + " total" +
                                    (skippedInactive > 0 ? ", " + skippedInactive + " inactive skipped" : "") +
                                    ", " + _pending.Count + " pending)");
            }
            // The timeout needs both clocks past 20 s. The warning lists scene and path for each
            // missing prop, then clears the pending list, so no more searching is done for this
            // claim.
            if (_pending.Count > 0 && anyRetry)
            {
                _nextRetry = now + RetrySeconds;
                if (!_pendingWarned &&
                    now - _claimedAt > PendingTimeoutSeconds && now - _sceneActivityAt > PendingTimeoutSeconds)
                {
                    _pendingWarned = true;
                    var missing = new List<string>();
                    foreach (var row in _pending) missing.Add(row.Scene + ":" + row.Path);
                    Plugin.Log.LogWarning(Tag + " " + _pending.Count + " score monitor prop(s) were not found in the " +
                                          "loaded scenes after " + PendingTimeoutSeconds.ToString("F0") + " s: " +
                                          string.Join("; ", missing.ToArray()));
                    _pending.Clear();
                }
            }
        }

        // Finds the prop at the row's path in the row's scene whose mount
        // point the row applies to.
        private static bool TryFindProp(ArenaScoreMonitor row, out Transform prop)
        {
            prop = null;
            foreach (var c in BoothDoorRepairs.FindAllByPath(row.Path))
            {
                if (c == null || c.gameObject.scene.name != row.Scene) continue;
                Vector3 m = c.TransformPoint(new Vector3(ArenaScoreMonitorMount.Position[0], ArenaScoreMonitorMount.Position[1], ArenaScoreMonitorMount.Position[2]));
                if (!row.AppliesTo(m.x, m.y, m.z)) continue;
                prop = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The lift is added only to the x of the mount position, in the prop's local units. With
        /// the default, the surface sits 0.01 along x from the mount pose.
        /// </summary>
        private static Vector3 MountPosition(float lift)
        {
            return new Vector3(ArenaScoreMonitorMount.Position[0] + lift, ArenaScoreMonitorMount.Position[1], ArenaScoreMonitorMount.Position[2]);
        }

        private static Color ToColor(ScoreMonitorColor c)
        {
            return new Color(c.R, c.G, c.B, c.A);
        }

        // Builds a row's whole child: root and elements as declared by the
        // layout (parent before child); elements whose parent, sprite or font
        // is missing are left out.
        private static Monitor Build(ArenaScoreMonitor row, Transform prop)
        {
            var face = ScoreMonitorLayout.FaceOf(row.ArenaType);
            var m = new Monitor { Row = row, Face = face };
            var visual = new GameObject("ArenaMapPort ScoreMonitor " + ScoreMonitorLayout.FaceName(face) + " " + row.Path,
                typeof(RectTransform));
            visual.layer = 0;
            m.Root = visual;

            var rt = visual.transform as RectTransform;
            rt.SetParent(prop, worldPositionStays: false);
            float lift = _lift.Value;
            _liftApplied = lift;
            rt.localPosition = MountPosition(lift);
            rt.localRotation = new Quaternion(ArenaScoreMonitorMount.Rotation[0], ArenaScoreMonitorMount.Rotation[1], ArenaScoreMonitorMount.Rotation[2], ArenaScoreMonitorMount.Rotation[3]);
            rt.localScale = new Vector3(0.00054f, 0.00054f, 0.00054f);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(ScoreMonitorLayout.CanvasWidth, ScoreMonitorLayout.CanvasHeight);

            var canvas = visual.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.referencePixelsPerUnit = 100f;

            try
            {
                var built = new RectTransform[Enum.GetValues(typeof(ScoreMonitorRole)).Length];
                foreach (var el in ScoreMonitorLayout.ElementsOf(face))
                {
                    // A parent of ScoreMonitorRole.None means the element hangs directly under the
                    // root.
                    var parent = el.Parent == ScoreMonitorRole.None ? rt : built[(int)el.Parent];
                    if (parent == null) continue;
                    var made = CreateElement(m, el, parent);
                    if (made != null) built[(int)el.Role] = made;
                }
            }
            catch
            {
                UnityEngine.Object.Destroy(visual);
                throw;
            }
            // _timerCount lets Advance skip the clock computation when no timer face exists.
            // Present decrements it for timer monitors it drops.
            if (face == ScoreMonitorFace.Timer) _timerCount++;
            return m;
        }

        /// <summary>
        /// A Sprite element needs its sprite loaded and a Text element needs the font, or null is
        /// returned and Build leaves the element out. A Fill element gets an Image with no sprite,
        /// drawn as a plain colour block. Anchors come from the layout's fractions of the parent,
        /// with zero offsets, so the rect exactly spans those fractions.
        /// </summary>
        private static RectTransform CreateElement(Monitor m, ScoreMonitorElement e, Transform parent)
        {
            Sprite sprite = null;
            if (e.Kind == ScoreMonitorElementKind.Sprite && !_sprites.TryGetValue(e.Sprite, out sprite)) return null;
            if (e.Kind == ScoreMonitorElementKind.Text && _font == null) return null;

            var go = new GameObject(e.Role.ToString(), typeof(RectTransform));
            go.layer = 0;
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, worldPositionStays: false);
            rt.anchorMin = new Vector2(e.MinX, e.MinY);
            rt.anchorMax = new Vector2(e.MaxX, e.MaxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            switch (e.Kind)
            {
                case ScoreMonitorElementKind.Fill:
                case ScoreMonitorElementKind.Sprite:
                {
                    var img = go.AddComponent<Image>();
                    img.raycastTarget = false;
                    img.color = ToColor(e.Tint);
                    if (sprite != null)
                    {
                        img.sprite = sprite;
                        img.type = e.Sliced ? Image.Type.Sliced : Image.Type.Simple;
                        img.preserveAspect = e.PreserveAspect;
                    }
                    // The team blocks are kept so SetBlocks can recolour them when a team colour
                    // changes.
                    if (e.Role == ScoreMonitorRole.TeamBlockA) m.BlockA = img;
                    if (e.Role == ScoreMonitorRole.TeamBlockB) m.BlockB = img;
                    break;
                }
                case ScoreMonitorElementKind.Text:
                {
                    var text = go.AddComponent<TextMeshProUGUI>();
                    text.font = _font;
                    // Auto-sizing keeps the text between the layout's minimum and maximum sizes.
                    // Starting at the maximum lets it shrink only as far as the rect requires.
                    text.enableAutoSizing = true;
                    text.fontSizeMin = ScoreMonitorLayout.TextMinSize;
                    text.fontSizeMax = ScoreMonitorLayout.TextMaxSize;
                    text.fontSize = ScoreMonitorLayout.TextMaxSize;
                    text.alignment = e.Align == ScoreMonitorAlign.Left
                        ? TextAlignmentOptions.Left
                        : e.Align == ScoreMonitorAlign.Right
                            ? TextAlignmentOptions.Right
                            : TextAlignmentOptions.Center;
                    text.enableWordWrapping = false;
                    text.overflowMode = e.Ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
                    text.characterSpacing = e.CharacterSpacing;
                    text.lineSpacing = e.LineSpacing;
                    text.richText = false;
                    text.raycastTarget = false;
                    text.color = ToColor(e.Tint);
                    // Clock and score texts get placeholder values until the first Present. Their
                    // Shown* fields stay null, so that first Present overwrites each one.
                    switch (e.Role)
                    {
                        case ScoreMonitorRole.Minutes: m.Minutes = text; text.text = "00"; break;
                        case ScoreMonitorRole.Colon: m.Colon = text; text.text = ":"; break;
                        case ScoreMonitorRole.Seconds: m.Seconds = text; text.text = "00"; break;
                        case ScoreMonitorRole.ScoreA: m.ScoreA = text; text.text = "0"; break;
                        case ScoreMonitorRole.ScoreB: m.ScoreB = text; text.text = "0"; break;
                    }
                    break;
                }
                case ScoreMonitorElementKind.Toggles:
                {
                    // TogglesA fills column 0 and any other toggle role fills column 1. The
                    // resolved width and height later size the cells in LayoutToggles.
                    int side = e.Role == ScoreMonitorRole.TogglesA ? 0 : 1;
                    ScoreMonitorRect rect;
                    ScoreMonitorLayout.TryResolve(m.Face, e.Role, out rect);
                    m.Columns[side] = new ToggleColumn { Box = rt, Width = rect.Width, Height = rect.Height };
                    break;
                }
            }
            return rt;
        }

        // ---- Per-frame apply ----

        private static void AdjustLift()
        {
            float lift = _lift.Value;
            if (lift == _liftApplied) return;
            _liftApplied = lift;
            foreach (var m in _built)
            {
                if (m.Root == null) continue;
                m.Root.transform.localPosition = MountPosition(lift);
            }
        }

        /// <summary>
        /// ScoreMonitorFrames.Build turns the snapshot and the clock second into what the faces
        /// show. A root that Unity has destroyed, for example with its scene, marks its monitor
        /// dead. Dead timer monitors are subtracted from _timerCount before removal, so the clock
        /// stops driving repaints once no timer face remains. Dead roots are found only when
        /// Present runs.
        /// </summary>
        private static void Present()
        {
            var frame = ScoreMonitorFrames.Build(in _snap, _clockSecond);
            bool anyDead = false;
            foreach (var m in _built)
            {
                if (m.Root == null) { m.Dead = true; anyDead = true; continue; }
                Apply(m, in frame);
            }
            if (anyDead)
            {
                int before = _built.Count;
                foreach (var m in _built)
                    if (m.Dead && m.Face == ScoreMonitorFace.Timer) _timerCount--;
                _built.RemoveAll(m => m.Dead);
                ScoreMonitors.Hub.BuiltCount = _built.Count;
                Plugin.Log.LogDebug(Tag + " " + (before - _built.Count) + " monitor(s) dropped: their scene is gone");
            }
        }

        /// <summary>
        /// A timer face shows minutes and seconds. A score face shows both scores and the team
        /// colours. An alive face shows the team colours and one toggle column per side, lit by
        /// that side's alive count.
        /// </summary>
        private static void Apply(Monitor m, in ScoreMonitorFrame f)
        {
            switch (m.Face)
            {
                case ScoreMonitorFace.Timer:
                    SetText(m.Minutes, ref m.ShownMinutes, f.Minutes);
                    SetText(m.Seconds, ref m.ShownSeconds, f.Seconds);
                    break;
                case ScoreMonitorFace.Score:
                    SetText(m.ScoreA, ref m.ShownScoreA, f.ScoreA);
                    SetText(m.ScoreB, ref m.ShownScoreB, f.ScoreB);
                    SetBlocks(m, in f);
                    break;
                case ScoreMonitorFace.Alive:
                    SetBlocks(m, in f);
                    SetToggles(m.Columns[0], f.TeamSize, f.LitA);
                    SetToggles(m.Columns[1], f.TeamSize, f.LitB);
                    break;
            }
        }

        /// <summary>
        /// Comparing with the cached string writes TMP text only on a real change. A null text,
        /// from an element that was not built, is ignored.
        /// </summary>
        private static void SetText(TextMeshProUGUI text, ref string shown, string value)
        {
            if (text == null || string.Equals(shown, value, StringComparison.Ordinal)) return;
            shown = value;
            text.text = value;
        }

        /// <summary>
        /// ShownColorA and ShownColorB start at int.MinValue, so the first frame always paints the
        /// blocks. The bool passed to TeamColor is true for side A and false for side B.
        /// </summary>
        private static void SetBlocks(Monitor m, in ScoreMonitorFrame f)
        {
            if (m.BlockA != null && f.ColorA != m.ShownColorA)
            {
                m.ShownColorA = f.ColorA;
                m.BlockA.color = ToColor(ScoreMonitorLayout.TeamColor(f.ColorA, true));
            }
            if (m.BlockB != null && f.ColorB != m.ShownColorB)
            {
                m.ShownColorB = f.ColorB;
                m.BlockB.color = ToColor(ScoreMonitorLayout.TeamColor(f.ColorB, false));
            }
        }

        /// <summary>
        /// The column is laid out again only when the team size changes, and Lit is then reset to
        /// -2 so the lit pass runs. Cell i shows its On image when i is below lit. For a team of 5
        /// with 3 alive, cells 0 to 2 are lit and cells 3 and 4 show only Off. A lit count above
        /// the team size lights every cell, and zero or less lights none.
        /// </summary>
        private static void SetToggles(ToggleColumn col, int count, int lit)
        {
            if (col == null || col.Box == null) return;
            if (count != col.Count)
            {
                LayoutToggles(col, count);
                col.Lit = -2;
            }
            if (lit == col.Lit) return;
            col.Lit = lit;
            for (int i = 0; i < col.Count; i++)
            {
                var on = col.On[i];
                if (on != null) on.enabled = i < lit;
            }
        }

        // One Off/On image pair per cell, sized and placed by the layout;
        // cells beyond the count are hidden.
        private static void LayoutToggles(ToggleColumn col, int count)
        {
            Sprite offSprite, onSprite;
            _sprites.TryGetValue("Arena_Scoreboard_Status_Toggle_Off", out offSprite);
            _sprites.TryGetValue("Arena_Scoreboard_Status_Toggle_On", out onSprite);
            float cell = ScoreMonitorLayout.ToggleSize(count, col.Width, col.Height);
            while (col.Off.Count < count)
            {
                col.Off.Add(CreateToggleImage("Off", col.Box, offSprite, offSprite != null ? Color.white : new Color(DarkToggle, DarkToggle, DarkToggle, 1f)));
                col.On.Add(CreateToggleImage("On", col.Off[col.Off.Count - 1].rectTransform, onSprite, Color.white));
            }
            for (int i = 0; i < col.Off.Count; i++)
            {
                var img = col.Off[i];
                if (img == null) continue;
                bool visible = i < count;
                if (img.gameObject.activeSelf != visible) img.gameObject.SetActive(visible);
                if (!visible) continue;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(cell, cell);
                rt.anchoredPosition = new Vector2(0, ScoreMonitorLayout.ToggleCenterOffset(i, count, cell));
            }
            col.Count = count;
        }

        /// <summary>
        /// The image stretches over its parent. Off images are then resized by LayoutToggles, and
        /// each On image, parented to its Off, follows it.
        /// </summary>
        private static Image CreateToggleImage(string name, Transform parent, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 0;
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, worldPositionStays: false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.color = color;
            if (sprite != null)
            {
                img.sprite = sprite;
                img.preserveAspect = true;
            }
            return img;
        }

        // ---- Developer demo ----

        private static void TickDemo(ScoreMonitorHub hub)
        {
            if (!_raidLoaded || _demo == null || _demo.Value == DemoMode.Off)
            {
                if (_demoClaim != 0) { hub.Release(_demoClaim); _demoClaim = 0; }
                return;
            }
            float now = Time.time;
            if (now < _nextDemo) return;
            _nextDemo = now + DemoStepSeconds;
            if (_demoClaim != 0 && hub.Snapshot().Claim != _demoClaim) _demoClaim = 0;
            if (_demoClaim == 0)
            {
                if (hub.IsClaimed) return;
                _demoClaim = hub.Claim(DemoOwner, true);
                if (_demoClaim == 0) { _nextDemo = now + DemoRefusedSeconds; return; }
                _demoStart = now;
            }

            ScoreMonitorDemo.Step step = ScoreMonitorDemo.Cycle(now - _demoStart, _demoStart);
            hub.SetSides(_demoClaim, step.ColorA, step.ColorB, step.TeamSize);
            hub.SetScore(_demoClaim, step.ScoreA, step.ScoreB, step.AliveA, step.AliveB);
            hub.SetClock(_demoClaim, step.ClockMode, step.ClockSeconds);
        }

        /// <summary>
        /// Off and On are index-aligned, and each On sits under its Off. Count -1 forces the first
        /// SetToggles to lay out the column, and Lit -2 forces its first lit pass.
        /// </summary>
        private sealed class ToggleColumn
        {
            internal RectTransform Box;
            internal float Width;
            internal float Height;
            internal readonly List<Image> Off = new List<Image>();
            internal readonly List<Image> On = new List<Image>();
            internal int Count = -1;
            internal int Lit = -2;
        }

        /// <summary>
        /// Per-prop state. Element references stay null when their element was left out, and the
        /// Shown* fields cache what was last written so Apply changes only what differs. Columns
        /// holds side A at index 0 and side B at index 1.
        /// </summary>
        private sealed class Monitor
        {
            internal ArenaScoreMonitor Row;
            internal ScoreMonitorFace Face;
            internal GameObject Root;
            internal Image BlockA;
            internal Image BlockB;
            internal TextMeshProUGUI Minutes;
            internal TextMeshProUGUI Colon;
            internal TextMeshProUGUI Seconds;
            internal TextMeshProUGUI ScoreA;
            internal TextMeshProUGUI ScoreB;
            internal string ShownMinutes;
            internal string ShownSeconds;
            internal string ShownScoreA;
            internal string ShownScoreB;
            internal bool Dead;
            internal readonly ToggleColumn[] Columns = new ToggleColumn[2];
            internal int ShownColorA = int.MinValue;
            internal int ShownColorB = int.MinValue;
        }
    }
}
