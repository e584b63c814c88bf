// Stand-in for the game's assembly (Assembly-CSharp): Comfort.Common.Singleton<T>, the game's
// process-wide registry of one instance per type. Only the members the ArenaMapPort client calls.
using System;

namespace Comfort.Common
{
    public static partial class Singleton<T> where T : class
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool Instantiated => _instance != null;

        public static void Create(T instance)
        {
            _instance = instance;
        }

        public static void Release(T instance)
        {
            if (ReferenceEquals(_instance, instance)) _instance = null;
        }
    }
}
