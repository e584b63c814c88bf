// Stand-in for the game server's Harmony patch base (SPTarkov.Reflection.Patching).
using System;
using System.Reflection;
using HarmonyLib;

namespace SPTarkov.Reflection.Patching
{
    /// <summary>Marks the static method of a patch class that Harmony runs before the target.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class PatchPrefixAttribute : Attribute
    {
    }

    /// <summary>
    /// A patch class: GetTargetMethod names the original, a [PatchPrefix] static method of the
    /// derived class is its prefix, and Enable applies it through Harmony under the given id.
    /// </summary>
    public abstract partial class AbstractPatch
    {
        private readonly Harmony _harmony;

        protected AbstractPatch(string harmonyId)
        {
            _harmony = new Harmony(harmonyId);
        }

        protected abstract MethodBase GetTargetMethod();

        public void Enable()
        {
            MethodBase target = GetTargetMethod()
                ?? throw new InvalidOperationException(GetType().Name + ": GetTargetMethod returned null");
            MethodInfo? prefix = null;
            foreach (var method in GetType().GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (method.GetCustomAttribute<PatchPrefixAttribute>() is not null)
                    prefix = method;
            if (prefix is null)
                throw new InvalidOperationException(GetType().Name + ": no [PatchPrefix] method");
            _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        }
    }
}
