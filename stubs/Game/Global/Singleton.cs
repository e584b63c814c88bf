// Stand-in for the game's assembly (Assembly-CSharp): MonoBehaviourSingleton<T>, the game's
// scene-object singleton base: the instance registers itself on Awake and leaves on OnDestroy.
using UnityEngine;

public partial class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = UnityEngine.Object.FindObjectOfType<T>();
            return _instance;
        }
    }

    public static bool Instantiated => _instance != null || UnityEngine.Object.FindObjectOfType<T>() != null;

    public static bool Exist(out T instance)
    {
        instance = Instantiated ? Instance : null;
        return instance != null;
    }

    public virtual void Awake()
    {
        if (_instance == null) _instance = this as T;
    }

    public virtual void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
