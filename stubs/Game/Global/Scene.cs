// Stand-in for the game's assembly (Assembly-CSharp): the global BaseBallistic (surface sounds of
// ballistic colliders) and LocationScene (a location scene's typed object registry); only the
// members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseBallistic : MonoBehaviour
{
    public enum ESurfaceSound { Generic = 0, HMGConcrete = 1, WaterPuddle = 2 }

    public ESurfaceSound SurfaceSound;
}

// One loaded location scene; registers itself while loaded. _typeToContainer caches its objects by type.
public partial class LocationScene : MonoBehaviour
{
    public static readonly List<LocationScene> LoadedScenes = new List<LocationScene>();
    private readonly Dictionary<Type, Array> _typeToContainer = new Dictionary<Type, Array>();

    private void Awake() { if (!LoadedScenes.Contains(this)) LoadedScenes.Add(this); }
    private void OnDestroy() => LoadedScenes.Remove(this);
}
