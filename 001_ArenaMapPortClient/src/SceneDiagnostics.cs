/*
 * Two in-raid diagnostics share this file. SceneDiagnostics subscribes once to Unity's scene load
 * and unload events and logs only scenes that ArenaMapRaid reports as owned. SceneInspector binds
 * its settings every time Install runs, but attaches itself to the plugin's GameObject only when
 * developer options are on. Its Update polls the hotkey, and RunInspection then builds one text
 * dump: an optional Physics.Raycast comparison, then the nearest renderers whose bounds the
 * camera's forward ray crosses, each with mesh, material and shader details. The dump is logged in
 * numbered parts of at most 1400 characters.
 */
using BepInEx.Configuration;
using EFT;
using EFT.UI;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ArenaMapPort.Client
{
    internal static class SceneDiagnostics
    {
        /// <summary>
        /// Prevents a second subscription to the scene events if Install is called more than once.
        /// </summary>
        private static bool _installed;
        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Scenes the arena port does not own are ignored, so only arena loads reach the log.
            if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;
            Plugin.Log.LogDebug($"[Scene] loaded '{scene.name}' (mode={mode})");
        }
        private static void OnSceneUnloaded(Scene scene)
        {
            if (!ArenaMapRaid.IsOwnedScene(scene.name)) return;
            Plugin.Log.LogDebug($"[Scene] unloaded '{scene.name}'");
        }
    }

    /// <summary>
    /// Developer-only in-raid inspector. If <see cref="DeveloperOptions.Enabled"/>, press the configured hotkey
    /// (default F10) to dump the nearest renderers under the camera's center crosshair to the log — GameObject path,
    /// layer, component names, materials, shaders and their properties, mesh info — plus, optionally, a
    /// Physics.Raycast comparison along the same ray. No side effect beyond the log.
    /// </summary>
    internal sealed class SceneInspector : MonoBehaviour
    {
        private static ConfigEntry<KeyboardShortcut> _hotkey;
        private static ConfigEntry<int> _maxResults;
        private static ConfigEntry<float> _maxDistance;
        private static ConfigEntry<bool> _verboseShaderProperties;
        private static ConfigEntry<bool> _alsoPhysicsRaycast;
        /// <summary>
        /// Incremented once per logged dump, so every part of one dump carries the same inspection
        /// number.
        /// </summary>
        private static int _inspectionSequence;
        /// <summary>
        /// Maximum characters per log call before the dump is split.
        /// </summary>
        private const int MaxLogPayloadLength = 1400;

        internal static void Install()
        {
            // Settings are bound whether or not developer options are on, so they appear in the
            // config file either way; only adding the component below depends on the flag.
            _hotkey = Plugin.Instance.Settings.Bind(
                "Inspector", "Hotkey", new KeyboardShortcut(KeyCode.F10),
                "Dumps the nearest renderers under the camera's center crosshair to the log. Works on any map (arena or vanilla) — no raid-type gate.");
            _maxResults = Plugin.Instance.Settings.Bind(
                "Inspector", "MaxResults", 5,
                "How many of the nearest ray/bounds-intersecting renderers to log per keypress.");
            _maxDistance = Plugin.Instance.Settings.Bind(
                "Inspector", "MaxDistance", 2000f,
                "Ray hits farther than this (meters) from the camera are ignored.");
            _verboseShaderProperties = Plugin.Instance.Settings.Bind(
                "Inspector", "VerboseShaderProperties", false,
                "false = log only Color/Float/Range shader properties (the usual 'why is this black/wrong-tinted' culprits) " +
                "plus texture slot names. true = every property the shader declares, via Shader.GetPropertyCount/" +
                "GetPropertyName/GetPropertyType, including full Vector4s.");
            _alsoPhysicsRaycast = Plugin.Instance.Settings.Bind(
                "Inspector", "AlsoPhysicsRaycast", true,
                "Also fires a Physics.Raycast along the same ray and logs what it hit, for comparison. Most " +
                "decorative/visual-only renderers (decals, shadow-proxy planes, the weather rig's helper quads) have NO " +
                "collider, so this will often legitimately report 'no hit' while the bounds-based scan above still finds " +
                "the renderer — that mismatch is itself a useful diagnostic signal, not a bug.");

            if (!DeveloperOptions.Enabled)
                return;

            // MonoBehaviour.Update: a keybind poll belongs on the standard per-frame Unity update and needs no
            // Harmony patch at all.
            Plugin.Instance.gameObject.AddComponent<SceneInspector>();
        }

        private void Update()
        {
            // Caught here so an exception in one frame is logged rather than propagating out of
            // Unity's update.
            try
            {
                if (_hotkey.Value.IsDown()) RunInspection();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[Inspector] Update threw: {e}");
            }
        }

        private static void RunInspection()
        {
            try
            {
                // These probes run on every keypress before the camera lookup, so they still run
                // when no camera resolves; if one throws, the rest of the inspection is skipped by
                // the outer catch.
                Bay5AmbientAudio.Probe();
                NativeSpatialAudio.Probe();
                PrecipitationAudio.Probe();
                NativeWaterRepairs.Probe();
                FootstepSurfaceProbe.Probe();
                PuddleFootstepRepairs.Probe();
                var camera = ResolveActiveCamera();
                if (camera == null)
                {
                    Plugin.Log.LogDebug("[Inspector] no active camera resolved — skipping.");
                    return;
                }
                // The ray starts at the camera and follows its forward axis, which is the screen
                // center.
                var ray = new Ray(camera.transform.position, camera.transform.forward);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"[Inspector] ==== inspection (camera='{camera.name}' pos={Fmt(camera.transform.position)} fwd={Fmt(camera.transform.forward)} scene='{SceneManager.GetActiveScene().name}') ====");

                if (_alsoPhysicsRaycast.Value)
                    AppendPhysicsComparison(sb, ray);

                var renderers = Object.FindObjectsOfType<Renderer>();
                // The capacity of four times the shown count is only an initial size; the list
                // grows past it as needed.
                var candidates = new System.Collections.Generic.List<(float Distance, Renderer Renderer)>(_maxResults.Value * 4);
                // NameToLayer returns -1 when no Sky layer exists, and no GameObject layer equals
                // -1, so the check below then skips nothing.
                int skyLayerIndex = LayerMask.NameToLayer("Sky");
                var cameraOrigin = camera.transform.position;
                foreach (var renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    try
                    {
                        if (renderer.gameObject.layer == skyLayerIndex) continue;
                        var bounds = renderer.bounds;
                        var extents = bounds.extents;
                        // Bounds that are NaN, infinite or enormous (extents longer than 5000 m)
                        // are dropped before ray testing.
                        if (float.IsNaN(extents.x) || float.IsInfinity(extents.x) || extents.magnitude > 5000f)
                            continue;
                        // Skip large volumes the camera itself sits inside.
                        if (bounds.Contains(cameraOrigin) && extents.magnitude > 150f)
                            continue;
                        // Renderers under any Player, including the local one, are excluded so the
                        // dump shows world geometry.
                        if (renderer.GetComponentInParent<Player>() != null)
                            continue;
                        // A hit counts only within MaxDistance; Mathf.Max keeps the stored
                        // distance at zero or more.
                        if (bounds.IntersectRay(ray, out float distance) && distance <= _maxDistance.Value)
                            candidates.Add((Mathf.Max(distance, 0f), renderer));
                    }
                    catch { /* bounds/Player-lookup can throw on a mid-teardown renderer — skip, don't fail the whole pass */ }
                }
                candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                // Example: MaxResults 5 with 12 candidates shows 5; with 3 candidates it shows 3.
                int shownCount = System.Math.Min(_maxResults.Value, candidates.Count);
                sb.AppendLine($"  bounds-ray hits (of {renderers.Length} renderers scanned): {candidates.Count} within {_maxDistance.Value:F0}m, showing nearest {shownCount}");
                for (int i = 0; i < shownCount; i++)
                {
                    // A renderer that throws adds only a failure line; later hits are still
                    // dumped.
                    try { AppendRendererBlock(sb, i, candidates[i].Distance, candidates[i].Renderer); }
                    catch (System.Exception e) { sb.AppendLine($"  -- hit #{i}: FAILED to inspect ({e.GetType().Name}: {e.Message}) --"); }
                }

                // Logged only after every section is built, so the whole dump goes out under one
                // inspection number.
                LogInspection(sb.ToString());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[Inspector] RunInspection threw: {e}");
            }
        }

        private static void LogInspection(string dump)
        {
            var payloads = SplitLogPayload(dump);
            // Pre-increment, so the first dump is inspection=1.
            int inspection = ++_inspectionSequence;
            for (int i = 0; i < payloads.Count; i++)
                Plugin.Log.LogDebug($"[Inspector] inspection={inspection} part={i + 1}/{payloads.Count} " + payloads[i]);
        }

        /// <summary>
        /// Cuts the dump into pieces of at most MaxLogPayloadLength characters, ending each piece
        /// just after a newline where it can. Example: a 3000-character dump whose last newline
        /// before index 1400 is at 1200 gives a first piece of 1201 characters, and the next piece
        /// starts at 1201. An empty string yields no pieces.
        /// </summary>
        private static System.Collections.Generic.List<string> SplitLogPayload(string dump)
        {
            var payloads = new System.Collections.Generic.List<string>();
            for (int start = 0; start < dump.Length;)
            {
                int end = start + System.Math.Min(MaxLogPayloadLength, dump.Length - start);
                if (end < dump.Length)
                {
                    // Searches backward from end-1 over the current window only, so a newline from
                    // an earlier piece is never picked.
                    int newline = dump.LastIndexOf('\n', end - 1, end - start);
                    if (newline >= start) end = newline + 1;
                    else
                    {
                        // With no newline in the window the cut falls at the length limit, moved
                        // back one character so it splits neither a \r\n pair nor a UTF-16
                        // surrogate pair; the piece still has at least 1399 characters, so the
                        // loop always advances.
                        if (dump[end - 1] == '\r' && dump[end] == '\n') end--;
                        if (char.IsHighSurrogate(dump[end - 1]) && char.IsLowSurrogate(dump[end])) end--;
                    }
                }
                payloads.Add(dump.Substring(start, end - start));
                start = end;
            }
            return payloads;
        }

        private static Camera ResolveActiveCamera()
        {
            // First-person vs third-person swaps, or vision modes, can change which camera is authoritative.
            try
            {
                // The CameraManager's camera is preferred; if it is null or the lookup throws,
                // Camera.main is used, which may itself be null.
                var cameraFromManager = EFT.CameraControl.CameraManager.Instance?.Camera;
                if (cameraFromManager != null) return cameraFromManager;
            }
            catch { }
            return Camera.main;
        }

        // Ignores the player/hit-collider layers so the ray reports the world geometry in front of the camera.
        private static void AppendPhysicsComparison(System.Text.StringBuilder sb, Ray ray)
        {
            try
            {
                // LayerMask.GetMask ignores names that do not exist; inverting its result keeps
                // every other layer. Trigger colliders are ignored too.
                int mask = ~LayerMask.GetMask("Player", "HitCollider", "PlayerCollisionTest", "PlayerSpiritAura");
                if (Physics.Raycast(ray, out RaycastHit hit, _maxDistance.Value, mask, QueryTriggerInteraction.Ignore))
                {
                    sb.AppendLine($"  Physics.Raycast: hit '{GetPath(hit.collider.transform)}' " +
                        $"dist={hit.distance:F2} layer={LayerMask.LayerToName(hit.collider.gameObject.layer)} " +
                        $"isTrigger={hit.collider.isTrigger}");
                    // The BallisticCollider is looked for on the hit collider first, then on its
                    // direct parent; null is passed on if neither has one.
                    var ballistic = hit.collider.GetComponent<EFT.Ballistics.BallisticCollider>();
                    if (ballistic == null && hit.collider.transform.parent != null)
                        ballistic = hit.collider.transform.parent.GetComponent<EFT.Ballistics.BallisticCollider>();
                    sb.AppendLine("  " + BallisticMaterialDiagnostics.Describe(ballistic));

                    // The renderers sharing the hit collider's parent.
                    var parent = hit.collider.transform.parent != null ? hit.collider.transform.parent : hit.collider.transform;
                    // includeInactive: false leaves out renderers on inactive GameObjects;
                    // disabled renderers are skipped in the loop below.
                    var related = parent.GetComponentsInChildren<Renderer>(includeInactive: false);
                    int shown = 0;
                    const int RelatedCap = 3;
                    // At most three enabled renderers are dumped, each labelled with the raycast
                    // hit distance rather than a distance of its own.
                    for (int i = 0; i < related.Length && shown < RelatedCap; i++)
                    {
                        if (related[i] == null || !related[i].enabled)
                        {
                            continue;
                        }

                        try { AppendRendererBlock(sb, shown, hit.distance, related[i]); }
                        catch (System.Exception e) { sb.AppendLine($"  -- related renderer #{shown}: FAILED to inspect ({e.GetType().Name}: {e.Message}) --"); }
                        shown++;
                    }
                    // The count covers every renderer found, including disabled ones that were not
                    // shown.
                    sb.AppendLine($"  (renderers under the hit collider's parent '{parent.name}': {related.Length}, shown {shown})");
                }
                else
                {
                    sb.AppendLine("  Physics.Raycast: no hit (expected for purely decorative/collider-less renderers — the bounds scan below is the primary method).");
                }
            }
            catch (System.Exception e)
            {
                sb.AppendLine($"  Physics.Raycast: threw ({e.GetType().Name}) — skipped.");
            }
        }

        /// <summary>
        /// Dumps one renderer: hierarchy path, scene, layer, activity, mesh, shadow and probe
        /// settings, every shared material slot and the GameObject's components. Reading
        /// sharedMaterials avoids creating per-renderer material instances.
        /// </summary>
        private static void AppendRendererBlock(System.Text.StringBuilder sb, int index, float dist, Renderer r)
        {
            var go = r.gameObject;
            sb.AppendLine($"  -- hit #{index} (entry dist={dist:F2}m) --");
            sb.AppendLine($"    path='{GetPath(r.transform)}'");
            sb.AppendLine($"    scene='{go.scene.name}' layer={go.layer}('{LayerMask.LayerToName(go.layer)}') " +
                $"activeSelf={go.activeSelf} activeInHierarchy={go.activeInHierarchy} " +
                $"rendererType={r.GetType().Name} renderer.enabled={r.enabled}");
            AppendMeshInfo(sb, r);
            sb.AppendLine($"    shadowCastingMode={r.shadowCastingMode} receiveShadows={r.receiveShadows} " +
                $"lightmapIndex={r.lightmapIndex} lightProbeUsage={r.lightProbeUsage} " +
                $"reflectionProbeUsage={r.reflectionProbeUsage}");

            var materials = r.sharedMaterials;
            sb.AppendLine($"    materials ({materials.Length}):");
            for (int i = 0; i < materials.Length; i++)
            {
                // Each slot is guarded on its own, so one bad material does not hide the rest.
                try { AppendMaterialInfo(sb, i, materials[i]); }
                catch (System.Exception e) { sb.AppendLine($"      [{i}] FAILED to inspect material ({e.GetType().Name}: {e.Message})"); }
            }

            var components = go.GetComponents<Component>();
            // A null entry is shown as <missing script>, which is how Unity reports a component
            // whose script cannot be loaded.
            sb.AppendLine("    components: " + string.Join(", ", System.Linq.Enumerable.Select(components,
                c => c == null ? "<missing script>" : c.GetType().Name)));
        }

        private static void AppendMeshInfo(System.Text.StringBuilder sb, Renderer r)
        {
            Mesh mesh = null;
            // Skinned renderers hold their mesh themselves; other renderers take it from a
            // MeshFilter on the same GameObject.
            if (r is SkinnedMeshRenderer smr)
                mesh = smr.sharedMesh;
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null)
            {
                sb.AppendLine($"    mesh=<none> (no MeshFilter/SkinnedMeshRenderer.sharedMesh — e.g. a {r.GetType().Name} that draws procedurally)");
                return;
            }

            // Mesh.colors throws on a non-readable mesh — guard explicitly rather than assuming every mesh ships
            // Read/Write enabled.
            string vertColorState;
            if (!mesh.isReadable)
                vertColorState = "unknown (mesh.isReadable=false)";
            else
            {
                // A null or zero-length colors array is reported as empty.
                try { vertColorState = mesh.colors != null && mesh.colors.Length > 0 ? $"present ({mesh.colors.Length} entries)" : "empty"; }
                catch (System.Exception e) { vertColorState = $"threw reading .colors ({e.GetType().Name})"; }
            }
            sb.AppendLine($"    mesh='{mesh.name}' vertexCount={mesh.vertexCount} " +
                $"subMeshCount={mesh.subMeshCount} isReadable={mesh.isReadable} vertexColors={vertColorState}");
        }

        /// <summary>
        /// Logs one material slot: name, shader, render queue, _MainTex, keywords, then the
        /// shader's declared properties. Color, Float, Range and Texture properties are always
        /// logged; Vector, Int and other types only when VerboseShaderProperties is on.
        /// </summary>
        private static void AppendMaterialInfo(System.Text.StringBuilder sb, int slot, Material mat)
        {
            if (mat == null)
            {
                sb.AppendLine($"      [{slot}] <null material slot>");
                return;
            }
            var shader = mat.shader;
            string shaderName = shader != null ? shader.name : "<null shader>";
            string mainTexName;
            try
            {
                // HasProperty keeps GetTexture from being called on a shader that lacks _MainTex.
                var mainTex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                mainTexName = mainTex != null ? mainTex.name : "<none>";
            }
            catch (System.Exception e) { mainTexName = $"<unavailable: {e.GetType().Name}>"; }

            sb.AppendLine($"      [{slot}] '{mat.name}' shader='{shaderName}' renderQueue={mat.renderQueue} " +
                $"mainTexture={mainTexName} keywords=[{string.Join(",", mat.shaderKeywords)}]");

            // Without a shader there are no properties to enumerate.
            if (shader == null) return;

            int propertyCount;
            try { propertyCount = shader.GetPropertyCount(); }
            catch { sb.AppendLine("        <Shader.GetPropertyCount threw>"); return; }

            for (int p = 0; p < propertyCount; p++)
            {
                // Declared outside the try so that a failure after the name was read still reports
                // the name.
                string propName = null;
                try
                {
                    propName = shader.GetPropertyName(p);
                    var type = shader.GetPropertyType(p);
                    switch (type)
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            sb.AppendLine($"        {propName} (Color) = {Fmt(mat.GetColor(propName))}");
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            sb.AppendLine($"        {propName} ({type}) = {mat.GetFloat(propName):F4}");
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Vector:
                            if (_verboseShaderProperties.Value)
                                sb.AppendLine($"        {propName} (Vector) = {Fmt(mat.GetVector(propName))}");
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            var tex = mat.GetTexture(propName);
                            sb.AppendLine($"        {propName} (Texture) = {(tex != null ? $"'{tex.name}' {tex.width}x{tex.height}" : "<none>")}");
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Int:
                            if (_verboseShaderProperties.Value)
                                sb.AppendLine($"        {propName} (Int) = {mat.GetInteger(propName)}");
                            break;
                        default:
                            if (_verboseShaderProperties.Value)
                                sb.AppendLine($"        {propName} ({type}) = <unhandled type>");
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    sb.AppendLine($"        property #{p}{(propName != null ? " '" + propName + "'" : "")}: " +
                        $"<unavailable: {e.GetType().Name}>");
                }
            }
        }

        /// <summary>
        /// Builds a root-first path by prepending each ancestor, e.g. Root/Building/Door for Door
        /// under Building under Root. At most 200 ancestors are added.
        /// </summary>
        private static string GetPath(Transform t)
        {
            if (t == null) return "<null>";
            var sb = new System.Text.StringBuilder(t.name);
            var p = t.parent;
            int guard = 0; // EFT hierarchies are deep; this just guards against a malformed/looping parent chain.
            while (p != null && guard++ < 200)
            {
                sb.Insert(0, p.name + "/");
                p = p.parent;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Positions and directions use two decimals; colors and four-component vectors use three.
        /// </summary>
        private static string Fmt(Vector3 v) => $"({v.x:F2}, {v.y:F2}, {v.z:F2})";
        private static string Fmt(Color c) => $"RGBA({c.r:F3}, {c.g:F3}, {c.b:F3}, {c.a:F3})";
        private static string Fmt(Vector4 v) => $"({v.x:F3}, {v.y:F3}, {v.z:F3}, {v.w:F3})";
    }
}
