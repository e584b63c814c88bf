using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using EFT;
using EFT.UI.Matchmaker;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Presents one of the staged loading-screen images across the waiting-for-players / deploy-screen
    /// period of an ArenaMapPort raid. The image is chosen at random per load, never repeating the one
    /// just shown when the map has more than one. Vanilla maps are never affected.
    ///
    /// The art is shown from a MatchmakerTimeHasCome.Show postfix, keyed off RaidSettings.LocationId,
    /// and placed behind the deploy screen's own UI; when a ported map's scripts scene loads without a
    /// deploy screen, a full-screen overlay on its own Canvas is used instead. It is hidden when the
    /// deploy screen controller's OnClose fires, when the raid start info is shown
    /// (RaidBattleUIScreenController.ShowRaidStartInfo postfix), when the map's scripts scene unloads,
    /// or when the player backs out to the main menu.
    /// </summary>
    internal static class LoadingScreenArt
    {
        private const string Tag = "[LoadingScreen]"; // runtime-log marker, not a literal file path
        private const string OverlayName = "ArenaMapPort_LoadingScreenArt";

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Filled once per map key per session. Images staged after the first lookup for a map are
        /// not seen until restart.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _pathCache = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by full file path, so one decoded sprite is reused for every later pick of that
        /// image.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();
        // Remember the last picked image per map so the next pick can avoid repeating it (only when
        // the map has more than one available image).
        private static readonly Dictionary<string, string> _lastShownPath = new Dictionary<string, string>();
        /// <summary>
        /// One shared instance, so successive picks come from a single sequence instead of
        /// reseeding per call.
        /// </summary>
        private static readonly System.Random _rng = new System.Random();

        private static GameObject _root;
        private static Image _image;
        private static AspectRatioFitter _fitter;
        private static bool _visible;
        /// <summary>
        /// Lets the deploy-screen postfix and the scripts-scene load both call Show for one raid
        /// without stacking a second image.
        /// </summary>
        private static string _visibleForKey;
        // Art placed as the first (bottom-most) child of the deploy screen itself. Tracked separately
        // from _root so the overlay-path clean-up never touches it.
        private static GameObject _screenArt;
        private static bool _loggedScreenChildren;

        private static string PluginDir
        {
            get
            {
                // Falls back to the working directory when no directory can be derived from the
                // assembly location.
                return System.IO.Path.GetDirectoryName(typeof(LoadingScreenArt).Assembly.Location) ?? ".";
            }
        }

        private static string LoadscreensDir => System.IO.Path.Combine(PluginDir, "loadscreens");

        internal static void Install(Harmony harmony)
        {
            // The value is read on every Show, so toggling it affects the next raid without
            // reinstalling hooks.
            _enabled = Plugin.Instance.Settings.Bind(
                "LoadingScreen",
                "ShowArenaArt",
                true,
                "Shows one of the ported map's own Arena splash images full-screen while an ArenaMapPort raid deploys/loads. Takes effect at the next raid load. false restores EFT's default deploy screen background (no image swap; vanilla maps are never affected either way).");

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            Type matchmaker = AccessTools.TypeByName("EFT.UI.Matchmaker.MatchmakerTimeHasCome");
            Type battleScreenController = AccessTools.TypeByName("EFT.UI.EftBattleUIScreen+RaidBattleUIScreenController");
            Type tarkovApplication = AccessTools.TypeByName("EFT.TarkovApplication");
            // Each hook is looked up and verified on its own. A missing type or method disables
            // only that hook, and the rest still install.
            if (matchmaker == null)
            {
                Plugin.Log.LogError("[LoadingScreen] type not found: EFT.UI.Matchmaker.MatchmakerTimeHasCome — SHOW hook disabled.");
            }
            else
            {
                // The explicit parameter list selects this three-argument Show overload only.
                MethodInfo show = AccessTools.Method(matchmaker, "Show",
                    new[] { typeof(IEftSession), typeof(RaidSettings), typeof(MatchmakerPlayersController) });
                if (HarmonyPatches.Verify(show, matchmaker, "Show(IEftSession, RaidSettings, MatchmakerPlayersController)"))
                {
                    MethodInfo showPostfix = AccessTools.Method(typeof(LoadingScreenArt), nameof(ShowPostfix));
                    harmony.Patch(show, postfix: new HarmonyMethod(showPostfix));
                }
            }
            if (battleScreenController == null)
            {
                Plugin.Log.LogError("[LoadingScreen] type not found: EFT.UI.EftBattleUIScreen+RaidBattleUIScreenController — HIDE hook disabled.");
            }
            else
            {
                MethodInfo raidStartInfo = AccessTools.Method(battleScreenController, "ShowRaidStartInfo");
                if (HarmonyPatches.Verify(raidStartInfo, battleScreenController, "ShowRaidStartInfo"))
                {
                    MethodInfo raidStartInfoPostfix = AccessTools.Method(typeof(LoadingScreenArt), nameof(HideFromHookPostfix));
                    harmony.Patch(raidStartInfo, postfix: new HarmonyMethod(raidStartInfoPostfix));
                }
            }
            if (tarkovApplication == null)
            {
                Plugin.Log.LogError("[LoadingScreen] type not found: EFT.TarkovApplication — ComebackToMainMenu failsafe hide disabled.");
            }
            else
            {
                MethodInfo comeback = AccessTools.Method(tarkovApplication, "ComebackToMainMenu");
                if (HarmonyPatches.Verify(comeback, tarkovApplication, "ComebackToMainMenu"))
                {
                    MethodInfo comebackPrefix = AccessTools.Method(typeof(LoadingScreenArt), nameof(ComebackToMainMenuPrefix));
                    harmony.Patch(comeback, prefix: new HarmonyMethod(comebackPrefix));
                }
            }

            Plugin.Log.LogDebug($"{Tag} installed (ShowArenaArt={_enabled.Value})");
        }

        private static void ShowPostfix(object __instance, RaidSettings raidSettings)
        {
            try
            {
                // Only registered ported map keys match. Vanilla location ids fall through the
                // loop and nothing is shown.
                string locationId = raidSettings?.LocationId;
                if (string.IsNullOrEmpty(locationId)) return;
                foreach (ArenaMapDescriptor map in ArenaMapRegistry.All)
                {
                    if (map.Key != locationId) continue;
                    MapNotices.NoteAttemptStarted(map.Key);
                    // A non-Component instance passes a null transform, which sends the art to the
                    // overlay instead.
                    Show(map, (__instance as Component)?.transform);
                    // Subscribes only when art is actually up. With the option off or no staged
                    // art, no handler is attached.
                    if (_visible) HideWhenScreenCloses(__instance);
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} ShowPostfix threw, ignoring: {e}");
            }
        }

        private static void HideWhenScreenCloses(object screen)
        {
            // Both the ScreenController field and the OnClose event are found by name. If either
            // is missing, the ShowRaidStartInfo hook is left to hide the art.
            object controller = screen == null ? null : Traverse.Create(screen).Field("ScreenController").GetValue();
            System.Reflection.EventInfo onClose = controller?.GetType().GetEvent("OnClose");
            if (onClose == null)
            {
                Plugin.Log.LogDebug($"{Tag} deploy screen controller has no OnClose event; hiding at ShowRaidStartInfo instead");
                return;
            }
            // Declared before assignment so the lambda can unsubscribe itself. Each handler fires
            // at most once, and handlers don't pile up on a reused controller.
            Action handler = null;
            handler = () =>
            {
                try
                {
                    onClose.RemoveEventHandler(controller, handler);
                    Hide("deploy screen closed");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"{Tag} OnClose handler threw, ignoring: {e}");
                }
            };
            onClose.AddEventHandler(controller, handler);
        }

        /// <summary>
        /// Fallback hide when the raid start info is shown, for flows where the deploy screen's OnClose
        /// never fires.
        /// </summary>
        private static void HideFromHookPostfix()
        {
            // Hide returns at once when nothing is visible, so this runs harmlessly on vanilla
            // raids.
            try { Hide("ShowRaidStartInfo"); }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} HideFromHookPostfix threw, ignoring: {e}"); }
        }

        /// <summary>Backing out of a waiting raid to the main menu notes the comeback and always hides the art.</summary>
        private static void ComebackToMainMenuPrefix()
        {
            try
            {
                MapNotices.NoteComeback();
                Hide("ComebackToMainMenu");
            }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} ComebackToMainMenuPrefix threw, ignoring: {e}"); }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                ArenaMapDescriptor map = ArenaMapRaid.MapForScriptsScene(scene.name);
                // No transform is passed here, so this uses the overlay. If the postfix already
                // showed art for this map, the key guard in Show returns before a second pick.
                if (map != null) Show(map);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} OnSceneLoaded threw, ignoring: {e}");
            }
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            try
            {
                if (ArenaMapRaid.MapForScriptsScene(scene.name) != null) Hide("sceneUnloaded:" + scene.name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} OnSceneUnloaded threw, ignoring: {e}");
            }
        }

        // Prefer placing the art on the deploy screen itself; falls back to the screen-space overlay when
        // no deploy screen is given. The sprite cache and GetStagedPaths machinery (random pick/no-repeat)
        // are shared by both, since they are independent of where the image visually goes.
        private static void Show(ArenaMapDescriptor map, Transform deployScreen = null)
        {
            if (_enabled == null || !_enabled.Value) return; // config absent until Install runs, or disabled: vanilla default
            // A different map key does not return here. It picks again and replaces the current
            // image.
            if (_visible && _visibleForKey == map.Key) return; // already up for this map

            // The pick is recorded as last shown even if decoding then fails. The next pick for
            // that map avoids it whenever other images exist.
            Sprite sprite = PickSprite(map.Key, out string path);
            if (sprite == null) return; // empty group or decode failure, already logged

            string placed;
            if (deployScreen != null)
            {
                AttachToDeployScreen(deployScreen, sprite);
                placed = "behind the deploy screen's own UI";
            }
            else
            {
                EnsureOverlay();
                _image.sprite = sprite;
                // Width over height, e.g. 1920x1080 gives 1.777…. EnvelopeParent then grows the
                // rect to cover the parent and crops the overflow.
                _fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
                _root.SetActive(true);
                placed = "overlay";
            }

            _visible = true;
            _visibleForKey = map.Key;
            Plugin.Log.LogDebug($"{Tag} show {map.Key} ({(int)sprite.rect.width}x{(int)sprite.rect.height}, "
                + $"{Path.GetFileName(path)}, {placed})");
        }

        /// <summary>
        /// Places our image as the bottom-most child of the deploy screen, behind its own UI.
        /// Aspect-cropped (AspectMode.EnvelopeParent) rather than letterboxed.
        /// </summary>
        private static void AttachToDeployScreen(Transform screen, Sprite sprite)
        {
            if (DeveloperOptions.Enabled && !_loggedScreenChildren)
            {
                _loggedScreenChildren = true; // once per session, not on every raid
                List<string> names = new List<string>();
                for (int i = 0; i < screen.childCount; i++)
                {
                    Transform child = screen.GetChild(i);
                    names.Add(child.gameObject.activeSelf ? child.name : child.name + "(off)");
                }
                RectTransform rt = screen as RectTransform;
                Plugin.Log.LogDebug($"{Tag} deploy screen '{screen.name}' rect={(rt != null ? rt.rect.size.ToString() : "?")} children: {string.Join(", ", names)}");
            }

            if (_screenArt != null) UnityEngine.Object.Destroy(_screenArt); // shouldn't normally happen (single one-shot show), but never leak a previous art object

            // Shares the overlay's name. The two are told apart only by parent and by which field
            // holds them.
            _screenArt = new GameObject(OverlayName);
            _screenArt.transform.SetParent(screen, false);
            // Drawn first, below every UI element the screen already holds (title text, buttons, etc.).
            _screenArt.transform.SetAsFirstSibling();

            RectTransform rect = _screenArt.AddComponent<RectTransform>();
            // Zero-to-one anchors with zero offsets stretch the rect to the full parent before the
            // fitter enlarges it to the sprite's aspect.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = _screenArt.AddComponent<Image>();
            image.type = Image.Type.Simple;
            image.raycastTarget = false;
            image.sprite = sprite;

            AspectRatioFitter fitter = _screenArt.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
        }

        private static void Hide(string reason)
        {
            // Several hooks can each call Hide for one raid. After the first, this returns early.
            if (!_visible) return;
            if (_root != null) _root.SetActive(false); // keep the stable overlay object around for the next raid instead of re-creating it
            if (_screenArt != null) UnityEngine.Object.Destroy(_screenArt); // single-use wrap of a per-screen object: no growth, but don't leak it between screens either
            _screenArt = null;
            Plugin.Log.LogDebug($"{Tag} hide ({reason})");
            _visible = false;
            _visibleForKey = null;
        }

        private static void EnsureOverlay()
        {
            if (_root != null) return;

            _root = new GameObject(OverlayName);
            // Survives scene loads, so EnsureOverlay builds it once per session. It starts
            // inactive so nothing is drawn before a sprite is assigned.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100; // above ordinary UI

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            GameObject imageGo = new GameObject("Image");
            imageGo.transform.SetParent(_root.transform, false);

            RectTransform rect = imageGo.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _image = imageGo.AddComponent<Image>();
            _image.type = Image.Type.Simple;
            // The overlay sits above ordinary UI. Without this it would swallow clicks meant for
            // the screens underneath.
            _image.raycastTarget = false;
            // Aspect comes from the fitter sizing the rect, so the Image just fills that rect.
            _image.preserveAspect = false;

            _fitter = imageGo.AddComponent<AspectRatioFitter>();
            _fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        }

        private static Sprite PickSprite(string mapKey, out string path)
        {
            path = null;
            List<string> all = GetStagedPaths(mapKey);
            if (all.Count == 0) return null;

            _lastShownPath.TryGetValue(mapKey, out string last);
            // With images _1, _2, _3 and _2 last shown, the choices are _1 and _3. On the first
            // pick last is null and all are kept. A single image is always chosen.
            List<string> choices = all.Count > 1 ? all.FindAll(p => p != last) : all; // never empty: FindAll only excludes `last` when all.Count > 1

            path = choices[_rng.Next(choices.Count)];
            _lastShownPath[mapKey] = path;

            // A Sprite destroyed elsewhere compares equal to null in Unity and is then read and
            // decoded again.
            if (_spriteCache.TryGetValue(path, out Sprite cached) && cached != null) return cached;

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder that LoadImage replaces with the image's own size.
                // markNonReadable drops the CPU-side pixel copy after upload.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes, markNonReadable: true))
                {
                    Plugin.Log.LogError($"{Tag} failed to decode {path} (LoadImage returned false)");
                    // Failures are not cached, so a later pick of the same path reads and decodes
                    // it again.
                    return null;
                }
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                _spriteCache[path] = sprite;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Tag} failed to read {path}: {e}");
                return null;
            }
        }

        private static List<string> GetStagedPaths(string mapKey)
        {
            if (_pathCache.TryGetValue(mapKey, out List<string> cached)) return cached;

            List<string> paths = new List<string>();
            // Names must be numbered consecutively from 1 with a .jpg extension. Probing stops at
            // the first gap, so with _1, _2 and _4 only two images are used.
            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(LoadscreensDir, $"{mapKey}_{n}.jpg");
                if (!File.Exists(candidate)) break;
                paths.Add(candidate);
            }
            if (paths.Count == 0)
            {
                Plugin.Log.LogDebug($"{Tag} no loadscreen art staged for {mapKey} under {LoadscreensDir} "
                    + "(run tools/extract/extract_loadscreens.py) — showing EFT's default background");
            }
            // An empty list is cached too. A map with no art is logged once, and the disk is not
            // probed again.
            _pathCache[mapKey] = paths;
            return paths;
        }
    }
}
