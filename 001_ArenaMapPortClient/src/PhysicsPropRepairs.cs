using BepInEx.Configuration;
using EFT.Interactive;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// Puts the map's physics props (SmallPhysicsObject with a moving Rigidbody) to rest at raid
    /// start: velocities cleared and the body asleep, so the props do not settle audibly and
    /// visibly while the raid begins. A prop wakes as soon as something touches it.
    /// </summary>
    internal static class PhysicsPropRepairs
    {
        private const string Tag = "[RaidFix]";
        private static ConfigEntry<bool> _enabled;

        internal static void BindConfig()
        {
            _enabled = Plugin.Instance.Settings.Bind("Props", "PhysicsPropsAtRest", true,
                "Put the map's physics props to rest at raid start, so they do not tumble and clatter while the raid "
                + "begins; a prop still moves as soon as something hits it. Takes effect on the next raid.");
        }

        internal static void Apply()
        {
            if (_enabled == null || !_enabled.Value || !ArenaMapRaid.IsLoaded()) return;
            int rested = 0, kinematic = 0, bodiless = 0;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !ArenaMapRaid.IsOwnedScene(scene.name)) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                    foreach (SmallPhysicsObject prop in root.GetComponentsInChildren<SmallPhysicsObject>(false))
                    {
                        Rigidbody body = prop.GetComponent<Rigidbody>();
                        if (body == null) { bodiless++; continue; }
                        // A kinematic body does not move by itself: nothing to settle.
                        if (body.isKinematic) { kinematic++; continue; }
                        body.velocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                        body.Sleep();
                        rested++;
                    }
            }
            if (rested > 0 || kinematic > 0 || bodiless > 0)
                Plugin.Log.LogDebug($"{Tag} physics props: {rested} put to rest ({kinematic} kinematic, {bodiless} without a Rigidbody)");
        }
    }
}
