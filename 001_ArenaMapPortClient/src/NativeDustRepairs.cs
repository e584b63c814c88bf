/*
 * Attaches a native animated dust effect to one object in a freshly loaded arena scene, and takes
 * it off again on unload, on destruction or after a failed setup. When a scene loads and matches
 * the current map's dust descriptor, the described object is found and checked. If it passes, it
 * gets a copied material, widened bounds and a native dust animator component. Each setup is
 * stored by scene handle in a shared static dictionary. A Lifetime component on the owner calls
 * Clear when it is destroyed. Clear is the one teardown path and runs at most once per entry.
 * Install must run first to hook the scene events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArenaMapPort.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    // Arena maps store one Texture3D dust volume drawn by the native dust shader.
    // Owning one replacement material and animator per dust MeshFilter keeps the
    // source mesh intact. On error or teardown the source material and bounds
    // are restored and the mesh/material pair remains coherent.
    internal static class NativeDustRepairs
    {
        /// <summary>
        /// Compared exactly against the material's shader name; any other shader makes the object
        /// be skipped.
        /// </summary>
        private const string ShaderName = "Custom/LocalDustParticlesLighted";
        /// <summary>
        /// Read only by the diagnostic coroutine, which compares this vector before and after a
        /// two-second wait.
        /// </summary>
        private static readonly int TimeId = Shader.PropertyToID("_SelfTime");
        /// <summary>
        /// Keyed by scene handle, so each loaded scene has at most one entry; a handle already
        /// present makes OnSceneLoaded return early.
        /// </summary>
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Set on the first Install, so later calls do not subscribe the scene handlers twice.
        /// </summary>
        private static bool _installed;

        private sealed class Entry
        {
            internal int SceneHandle;
            internal ArenaMapDescriptor Map;
            internal GameObject Owner;
            internal MeshRenderer Renderer;
            internal MeshFilter Filter;
            internal Mesh Mesh;
            /// <summary>
            /// Restored in Clear only if the renderer still shows the owned copy, so a material
            /// swapped in by other code is left alone.
            /// </summary>
            internal Material Original;
            internal Material Owned;
            internal Bounds OriginalBounds;
            internal LocalDustParticlesParent Animator;
            internal Lifetime Driver;
            /// <summary>
            /// Set at the start of Clear and checked by the coroutine after each wait, so teardown
            /// runs once and stale diagnostics stop.
            /// </summary>
            internal bool Disposed;
        }

        /// <summary>
        /// OnDestroy also fires when Clear destroys this component, but Clear first sets State to
        /// null, so that second call returns at once.
        /// </summary>
        private sealed class Lifetime : MonoBehaviour
        {
            internal Entry State;

            private void OnDestroy() { Clear(State, "owner destroyed"); }
        }

        internal static void Install()
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // With no current map the descriptor is null and the method returns before map.Key is
            // read.
            ArenaMapDescriptor map = ArenaMapRaid.CurrentMap;
            ArenaDustDescriptor descriptor = map == null ? null : map.Dust;
            if (descriptor == null || scene.name != descriptor.Scene || Entries.ContainsKey(scene.handle))
            {
                return;
            }

            GameObject owner = Find(scene, descriptor.Path);
            MeshRenderer renderer = owner == null ? null : owner.GetComponent<MeshRenderer>();
            MeshFilter filter = owner == null ? null : owner.GetComponent<MeshFilter>();
            Material material = renderer == null ? null : renderer.sharedMaterial;
            Texture3D volume = material != null && material.HasProperty("_ParticleTex")
                ? material.GetTexture("_ParticleTex") as Texture3D
                : null;
            // Any failed check logs a warning and returns before anything is changed, so an object
            // that does not fit keeps its original setup.
            if (owner == null || !owner.activeInHierarchy || renderer == null || !renderer.enabled ||
                filter == null || filter.sharedMesh == null || renderer.sharedMaterials.Length != 1 ||
                material == null || material.shader == null || material.shader.name != ShaderName ||
                volume == null || volume.width <= 0 || volume.height <= 0 || volume.depth <= 0 ||
                owner.GetComponent<LocalDustParticlesParent>() != null)
            {
                Plugin.Log.LogWarning("[Dust] map=" + map.Key + " '" + descriptor.Scene + "/" + descriptor.Path +
                    "' skipped: requires active source renderer, generated mesh, native shader and Texture3D; old bundles remain unchanged");
                return;
            }

            Entry entry = new Entry
            {
                SceneHandle = scene.handle,
                Map = map,
                Owner = owner,
                Renderer = renderer,
                Filter = filter,
                Mesh = filter.sharedMesh,
                Original = material,
                OriginalBounds = renderer.localBounds
            };
            // Remembered so the finally block can put back the owner's own active flag even if
            // setup throws while it is deactivated.
            bool activeState = owner.activeSelf;
            try
            {
                // Initialize the private copy before it becomes visible.
                owner.SetActive(false);
                // A renderQueue of -1 makes the copy use its shader's queue instead of any queue
                // stored on the source material.
                entry.Owned = new Material(material) { name = material.name + " (ArenaMapPort dust)", renderQueue = -1 };
                renderer.sharedMaterial = entry.Owned;
                // Bounds takes a full size, so the descriptor extents are doubled; for example,
                // extents of 5,2,5 around the given centre give a 10x4x10 box.
                renderer.localBounds = new Bounds(
                    new Vector3(descriptor.CenterX, descriptor.CenterY, descriptor.CenterZ),
                    new Vector3(descriptor.ExtentX, descriptor.ExtentY, descriptor.ExtentZ) * 2f);
                // Added while the owner is inactive, so the fields below are set before the
                // component's Awake/OnEnable run on reactivation.
                entry.Animator = owner.AddComponent<LocalDustParticlesParent>();
                entry.Animator.Childs = Array.Empty<LocalDustParticles>();
                entry.Animator.TimeSpeed = descriptor.TimeSpeed;
                entry.Animator.Size = descriptor.Size;
                entry.Animator.QuadTileSetSide = descriptor.QuadTileSetSide;
                entry.Animator.UvTilePadding = descriptor.UvTilePadding;
                entry.Animator.Regenerate = false;
                entry.Driver = owner.AddComponent<Lifetime>();
                entry.Driver.State = entry;
                // Registered before reactivation, so a failure from here on is rolled back through
                // Clear, which removes it again.
                Entries.Add(scene.handle, entry);
                owner.SetActive(activeState);
                // Checked after reactivation because the animator's startup code runs then and
                // could have put another mesh on the filter.
                if (filter.sharedMesh != entry.Mesh)
                {
                    throw new InvalidOperationException("native initialization replaced the source mesh");
                }

                Plugin.Log.LogDebug("[Dust] map=" + map.Key + " initialized '" + descriptor.Scene + "/" + descriptor.Path +
                    "' " + "native=" + entry.Animator.GetType().FullName + " speed=" + descriptor.TimeSpeed.ToString("F3") +
                    " mesh=" + entry.Mesh.GetInstanceID() + " " +
                    "vertices=" + entry.Mesh.vertexCount + " volume=" +
                    volume.width + "x" + volume.height + "x" + volume.depth + " " +
                    "format=" + volume.format + " queue=" + entry.Owned.renderQueue + " bounds=" + renderer.localBounds);
                // Diagnostic timing of the shader's time value runs only when developer options
                // are on.
                if (DeveloperOptions.Enabled)
                {
                    entry.Driver.StartCoroutine(ObserveAnimation(entry));
                }
            }
            catch (Exception error)
            {
                // The source mesh is put back first, because Clear restores material and bounds
                // but not the mesh.
                if (filter != null && filter.sharedMesh != entry.Mesh)
                {
                    filter.sharedMesh = entry.Mesh;
                }

                // Entry may be only partly filled here; Clear null-checks each member before
                // undoing it.
                Clear(entry, "initialization rollback");
                Plugin.Log.LogWarning("[Dust] map=" + map.Key + " initialization failed: " + error.GetType().Name + ": " + error.Message);
            }
            finally
            {
                // Runs on success and failure alike, so an exception after the owner was
                // deactivated never leaves it hidden.
                if (owner != null && owner.activeSelf != activeState)
                {
                    owner.SetActive(activeState);
                }
            }
        }

        /// <summary>
        /// Waits two frames for the animator to start, samples the time vector, waits two seconds
        /// and samples again; a nonzero squared difference is logged as advancing.
        /// </summary>
        private static IEnumerator ObserveAnimation(Entry entry)
        {
            yield return null;
            yield return null;
            if (entry.Disposed || entry.Owned == null)
            {
                yield break;
            }

            Vector4 before = entry.Owned.GetVector(TimeId);
            int frame = Time.frameCount;
            yield return new WaitForSeconds(2f);
            if (entry.Disposed || entry.Owned == null)
            {
                yield break;
            }

            Vector4 after = entry.Owned.GetVector(TimeId);
            bool meshPreserved = entry.Filter != null && entry.Filter.sharedMesh == entry.Mesh;
            Plugin.Log.LogDebug("[Dust] map=" + entry.Map.Key + " animation frames=" + (Time.frameCount - frame) + " " +
                "before=" + before.ToString("F5") + " after=" + after.ToString("F5") + " advancing=" +
                ((after - before).sqrMagnitude > 0f) + " " +
                "meshPreserved=" + meshPreserved + " visible=" + (entry.Renderer != null && entry.Renderer.isVisible));
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            // Iterates a copy because Clear removes entries from the dictionary.
            foreach (Entry entry in new List<Entry>(Entries.Values))
            {
                // Also clears when the map's scripts scene unloads, even if the dust scene itself
                // is still loaded.
                if (entry.SceneHandle == scene.handle || entry.Map.ScriptsSceneName == scene.name)
                {
                    Clear(entry, "scene unload");
                }
            }
        }

        private static void Clear(Entry entry, string reason)
        {
            if (entry == null || entry.Disposed)
            {
                return;
            }

            entry.Disposed = true;
            Entries.Remove(entry.SceneHandle);
            // Taken before the material is destroyed, so the log reports whether a copy existed.
            int ownedCount = entry.Owned != null ? 1 : 0;
            if (entry.Animator != null)
            {
                // Destroy is deferred, so the animator is disabled first to stop it updating
                // during the rest of this frame.
                entry.Animator.enabled = false;
                UnityEngine.Object.Destroy(entry.Animator);
            }

            if (entry.Renderer != null)
            {
                if (entry.Renderer.sharedMaterial == entry.Owned)
                {
                    entry.Renderer.sharedMaterial = entry.Original;
                }

                // Bounds are restored whether or not the material was, since only this code
                // widened them.
                entry.Renderer.localBounds = entry.OriginalBounds;
            }

            if (entry.Owned != null)
            {
                UnityEngine.Object.Destroy(entry.Owned);
            }

            // Coroutines run on this component, so stopping them here ends any pending diagnostic
            // before its host is destroyed.
            if (entry.Driver != null)
            {
                entry.Driver.StopAllCoroutines();
                entry.Driver.State = null;
                UnityEngine.Object.Destroy(entry.Driver);
            }

            Plugin.Log.LogDebug("[Dust] map=" + entry.Map.Key + " cleanup reason=" + reason +
                " ownedMaterials=" + ownedCount + " remaining=" + Entries.Count);
        }

        /// <summary>
        /// Splits the path at the first slash: the head must match a root object's name and the
        /// rest is resolved below it. For example, "Env/Dust/Volume" finds root "Env", then child
        /// path "Dust/Volume". With no slash the root itself is returned. The first root with a
        /// matching name wins, and null comes back when nothing matches.
        /// </summary>
        private static GameObject Find(Scene scene, string path)
        {
            int separator = path.IndexOf('/');
            string root = separator < 0 ? path : path.Substring(0, separator);
            foreach (GameObject candidate in scene.GetRootGameObjects())
            {
                if (candidate.name == root)
                {
                    return separator < 0 ? candidate : candidate.transform.Find(path.Substring(separator + 1))?.gameObject;
                }
            }

            return null;
        }
    }
}
