using System;
using System.Collections.Generic;
using System.Text;
using ArenaMapPort.Shared;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Raises the invisible walls a map descriptor authors along Arena's TeamFight outline.
    /// Each wall is one BoxCollider on the `LowPolyCollider` movement layer. Walls that already
    /// exist are left alone, and degenerate walls are skipped.
    /// </summary>
    internal static class AuthoredBorderRepairs
    {
        /// <summary>
        /// Every log line from these raid-start repairs carries this prefix.
        /// </summary>
        private const string Tag = "[RaidFix]";

        /// <summary>
        /// BallisticTwinRepairs skips colliders whose names start with this, and Apply below looks
        /// walls up by this prefix plus the wall name. Renaming it breaks both checks.
        /// </summary>
        internal const string ObjectPrefix = "ArenaMapPort_Border_";

        private const string LayerName = "LowPolyCollider";
        /// <summary>
        /// Used only when the layer name is not defined, since NameToLayer returns -1 for an
        /// unknown name.
        /// </summary>
        private const int LayerFallback = 18;
        /// <summary>
        /// Wall thickness in metres, along the box's local X.
        /// </summary>
        private const float Thickness = 0.4f;

        private static readonly Dictionary<string, ConfigEntry<bool>> _enabled =
            new Dictionary<string, ConfigEntry<bool>>();

        internal static void BindConfig()
        {
            // Only maps that author at least one wall get an entry.
            foreach (var map in ArenaMapRegistry.All)
                if (map.AuthoredBorders.Length != 0)
                    _enabled[map.Key] = Plugin.Instance.Settings.Bind("Map (" + map.Key + ")", "AuthoredBorders", true,
                        $"Raise the {map.AuthoredBorders.Length} invisible walls the map descriptor authors along Arena's " +
                        "TeamFight outline (movement layer only, bullets pass). Off = the outline is open, as Arena's " +
                        "data ships it. Takes effect on the next raid.");
        }

        internal static void Apply()
        {
            if (!ArenaMapRaid.IsLoaded()) return;
            var map = ArenaMapRaid.CurrentMap;
            if (map == null || map.AuthoredBorders.Length == 0) return;
            // A map without a bound entry still gets its walls, so a missing entry means on.
            if (_enabled.TryGetValue(map.Key, out var enabled) && !enabled.Value)
            {
                Plugin.Log.LogDebug($"{Tag} authored borders: {map.AuthoredBorders.Length} wall(s) skipped " +
                    $"(Map ({map.Key})/AuthoredBorders = false)");
                return;
            }

            int layer = LayerMask.NameToLayer(LayerName);
            if (layer < 0) layer = LayerFallback;

            // The walls live in the first loaded scene the raid owns; without one they stay in
            // the active scene.
            Scene scene = default;
            bool haveScene = false;
            // New GameObjects start in the active scene. Walls moved into a raid-owned scene go
            // away when that scene unloads.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s.isLoaded && ArenaMapRaid.IsOwnedScene(s.name)) { scene = s; haveScene = true; break; }
            }

            int created = 0, present = 0, degenerate = 0;
            var line = new StringBuilder();
            foreach (var wall in map.AuthoredBorders)
            {
                string name = ObjectPrefix + wall.Name;
                // An active object with this name counts as present, so running Apply twice adds
                // no duplicates. Two walls that share a Name yield only one object.
                if (GameObject.Find(name) != null) { present++; continue; }

                // Length is measured in the XZ plane only; Y comes only from MinY/MaxY. For
                // example, (0,0) -> (3,4) gives 5 m.
                float length = Vector2.Distance(new Vector2(wall.X0, wall.Z0), new Vector2(wall.X1, wall.Z1));
                float height = wall.MaxY - wall.MinY;
                // Walls shorter than 1 cm, or with MaxY <= MinY, would give a zero or negative box
                // size.
                if (length < 0.01f || height <= 0f) { degenerate++; continue; }

                var go = new GameObject(name) { layer = layer };
                go.transform.position = new Vector3((wall.X0 + wall.X1) * 0.5f, (wall.MinY + wall.MaxY) * 0.5f,
                    (wall.Z0 + wall.Z1) * 0.5f);
                var delta = new Vector3(wall.X1 - wall.X0, 0f, wall.Z1 - wall.Z0);
                // The yaw from Atan2(dx, dz) turns local Z onto the edge. For example, delta
                // (1,0,0) gives 90°, so local Z points along world +X.
                go.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
                var box = go.AddComponent<BoxCollider>();
                // Local X is the wall's thickness, local Y its height (its centre is the storey's
                // midpoint) and local Z runs along the outline edge.
                box.size = new Vector3(Thickness, height, length);
                // MoveGameObjectToScene needs a root object. The wall has no parent here, so the
                // move is allowed.
                if (haveScene)
                    SceneManager.MoveGameObjectToScene(go, scene);
                created++;
                line.Append($"\n    '{wall.Name}' ({wall.X0:F1}, {wall.Z0:F1}) -> ({wall.X1:F1}, {wall.Z1:F1}) " +
                    $"{length:F1} m, y {wall.MinY:F1}..{wall.MaxY:F1}");
            }

            Plugin.Log.LogDebug($"{Tag} authored borders: created {created} wall(s) on layer {layer} " +
                $"('{LayerMask.LayerToName(layer)}'), {present} already present, {degenerate} degenerate, " +
                $"scene={(haveScene ? scene.name : "<active>")}{line}");
        }
    }

    /// <summary>
    /// EFT's ballistics skip the `LowPolyCollider` layer. At raid start every active, enabled,
    /// non-trigger collider on that layer in the raid's own scenes gets a `HighPolyCollider` twin
    /// (same collider type and shape, as a child of the source), unless its parent already holds
    /// an enabled non-trigger collider on `HighPolyCollider`. Authored border walls and existing
    /// twins are skipped, and unsupported collider types are counted and left alone.
    /// </summary>
    internal static class BallisticTwinRepairs
    {
        private const string Tag = "[RaidFix]";
        private const string TwinSuffix = "_BALLISTIC_twin";

        private static ConfigEntry<bool> _enabled;

        internal static void BindConfig()
        {
            _enabled = Plugin.Instance.Settings.Bind("Combat", "BallisticTwins", true,
                "Give every LowPolyCollider-only collider a HighPolyCollider twin at raid start so bullets hit it " +
                "(EFT's ballistics mask skips the LowPolyCollider layer; Arena authors a ballistic twin for almost " +
                "every prop, a few lack one). Takes effect on the next raid.");
        }

        internal static void Apply()
        {
            if (_enabled == null || !_enabled.Value || !ArenaMapRaid.IsLoaded()) return;
            int low = LayerMask.NameToLayer("LowPolyCollider");
            int high = LayerMask.NameToLayer("HighPolyCollider");
            if (low < 0 || high < 0)
            {
                Plugin.Log.LogWarning($"{Tag} ballistic twins: layers not found (LowPolyCollider={low}, HighPolyCollider={high})");
                return;
            }

            int created = 0, alreadyTwinned = 0, unsupported = 0;
            var detail = new StringBuilder();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name)) continue;
                foreach (var root in scene.GetRootGameObjects())
                    foreach (var collider in root.GetComponentsInChildren<Collider>(false))
                    {
                        // Only enabled, non-trigger colliders on the movement layer qualify. Twins
                        // and border walls are excluded by name.
                        if (collider.gameObject.layer != low || !collider.enabled || collider.isTrigger
                            || collider.name.EndsWith(TwinSuffix)
                            || collider.name.StartsWith(AuthoredBorderRepairs.ObjectPrefix, System.StringComparison.Ordinal)) continue;
                        // The search covers the parent and all its descendants, but twins made for
                        // siblings do not count; the collider's own twin does. A collider with no
                        // parent searches only itself and its children.
                        if (HasColliderOnLayer(collider.transform.parent != null ? collider.transform.parent : collider.transform, high)
                            || collider.transform.Find(collider.name + TwinSuffix) != null)
                        { alreadyTwinned++; continue; }
                        if (!TryClone(collider, high))
                        { unsupported++; continue; }
                        created++;
                        // The detail list stops at 40 entries; the counts keep going.
                        if (created <= 40) detail.Append($"\n    {Path(collider.transform)} ({collider.GetType().Name}) at {collider.bounds.center:F1}");
                    }
            }

            if (created > 0 || unsupported > 0)
                Plugin.Log.LogDebug($"{Tag} ballistic twins: added {created} HighPolyCollider twin(s) for LowPolyCollider-only " +
                    $"colliders ({alreadyTwinned} already had one, {unsupported} unsupported collider type(s))" +
                    $"{detail}");
        }

        private static bool HasColliderOnLayer(Transform scope, int layer)
        {
            foreach (var c in scope.GetComponentsInChildren<Collider>(false))
                if (c.gameObject.layer == layer && c.enabled && !c.isTrigger && !c.name.EndsWith(TwinSuffix)) return true;
            return false;
        }

        private static bool TryClone(Collider source, int layer)
        {
            // The twin is parented with worldPositionStays false, so it gets an identity local
            // transform. The copied center/size/radius then mean the same thing in the source's
            // space.
            var twin = new GameObject(source.name + TwinSuffix);
            twin.layer = layer;
            twin.transform.SetParent(source.transform, false);
            switch (source)
            {
                case MeshCollider mc:
                    var m = twin.AddComponent<MeshCollider>();
                    // The mesh is shared, not copied.
                    m.sharedMesh = mc.sharedMesh;
                    m.convex = mc.convex;
                    m.cookingOptions = mc.cookingOptions;
                    return true;
                case BoxCollider bc:
                    var b = twin.AddComponent<BoxCollider>();
                    b.center = bc.center;
                    b.size = bc.size;
                    return true;
                case SphereCollider sc:
                    var s = twin.AddComponent<SphereCollider>();
                    s.center = sc.center;
                    s.radius = sc.radius;
                    return true;
                case CapsuleCollider cc:
                    var k = twin.AddComponent<CapsuleCollider>();
                    k.center = cc.center;
                    k.radius = cc.radius;
                    k.height = cc.height;
                    k.direction = cc.direction;
                    return true;
                default:
                    // Destroy is deferred to the end of the frame. The empty twin holds no
                    // collider, so it never satisfies HasColliderOnLayer.
                    UnityEngine.Object.Destroy(twin);
                    return false; // unknown collider type: leave it unpatched
            }
        }

        private static string Path(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Walks up to the root, and the list is reversed so the path reads root first.
            for (var cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return string.Join("/", parts);
        }
    }

    /// <summary>
    /// Give Arena's bruno_helix concertina-wire strips EFT's barbed-wire behaviour: every trigger
    /// BoxCollider named after the prop in the raid's own scenes that has no damage trigger yet
    /// gets an <see cref="ArenaBarbedWire"/>.
    /// </summary>
    internal static class BarbedWireRepairs
    {
        private const string Tag = "[RaidFix]";
        private const string NamePrefix = "bruno_helix";
        private static ConfigEntry<bool> _enabled;

        internal static void BindConfig()
        {
            _enabled = Plugin.Instance.Settings.Bind("Combat", "BarbedWire", true,
                "Give Arena's concertina wire (bruno_helix props) EFT's barbed-wire behaviour: contact damage, " +
                "sprint off and a speed limit while inside, like vanilla maps. Takes effect on the next raid.");
        }

        internal static void Apply()
        {
            if (_enabled == null || !_enabled.Value || !ArenaMapRaid.IsLoaded()) return;
            int attached = 0, already = 0;
            var sample = new StringBuilder();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name)) continue;
                foreach (var root in scene.GetRootGameObjects())
                    foreach (var col in root.GetComponentsInChildren<BoxCollider>(false))
                    {
                        // Only trigger boxes whose name starts with the prop prefix count; solid
                        // colliders of the same prop are left alone.
                        if (!col.isTrigger || !col.name.StartsWith(NamePrefix)) continue;
                        // A DamageTrigger already on the same GameObject is counted instead of
                        // getting a second one.
                        if (col.GetComponent<EFT.Interactive.DamageTrigger>() != null) { already++; continue; }
                        col.gameObject.AddComponent<ArenaBarbedWire>();
                        attached++;
                        // The log sample holds the first 5 attachments only.
                        if (attached <= 5) sample.Append($"\n    '{col.name}' at {col.bounds.center:F1} size {col.bounds.size:F1}");
                    }
            }
            if (attached > 0 || already > 0)
                Plugin.Log.LogDebug($"{Tag} barbed wire: attached {attached} BarbedWire trigger(s) ({already} already present){sample}");
        }
    }

    /// <summary>
    /// EFT's BarbedWire that plays its sound only when a sound bank is assigned; Arena's wire
    /// props ship none, so the sound is skipped while the damage and movement limits still apply.
    /// </summary>
    public sealed class ArenaBarbedWire : EFT.Interactive.BarbedWire
    {
        public override void PlaySound(bool useOcclusion = false)
        {
            // The base sound is played only when a bank was assigned.
            if (_soundBank != null) base.PlaySound(useOcclusion);
        }
    }
}
