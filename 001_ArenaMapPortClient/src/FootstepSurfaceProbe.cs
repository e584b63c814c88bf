/*
 * Collects one snapshot of footstep-surface state for the local player and writes it as several
 * debug log lines. It builds the same downward ray the native step lookup uses, from the collider
 * center down by the controller height plus 0.5. It then records the surface before and after
 * calling CalculateMovementSurface, the nearest hit, and every hit along the ray. It also logs
 * sound banks, the season layer and rain values. Private player fields are read by name through
 * reflection. Any exception ends the probe with a single warning instead of reaching the caller.
 */
using System.Globalization;
using ArenaMapPort.Shared;
using BepInEx.Logging;
using EFT.Ballistics;
using HarmonyLib;
using UnityEngine;

namespace ArenaMapPort.Client;

/// <summary>
/// In developer mode, logs diagnostics for the native footstep surface lookup: the native
/// query result, the player's retained surface/sound-bank state, and every physics hit
/// sorted by distance.
/// </summary>
internal static class FootstepSurfaceProbe
{
    private const string Tag="[Footsteps] ";

    internal static void Probe()
    {
        if(!DeveloperOptions.Enabled||ArenaMapRaid.CurrentMap==null)return;
        try
        {
            var player=Comfort.Common.Singleton<EFT.GameWorld>.Instantiated?Comfort.Common.Singleton<EFT.GameWorld>.Instance?.MainPlayer:null;
            if(player==null)return;
            var center=player.MovementContext.PlayerColliderCenter;
            var distance=player.MovementContext.CharacterController.height+0.5f;
            var end=center+Vector3.down*distance;
            // When the private step mask field is not found, the shared audio step mask is used
            // instead, so the ray still runs.
            var maskField=AccessTools.Field(typeof(EFT.Player),"_stepLayerMask");
            var mask=maskField!=null?(LayerMask)maskField.GetValue(player):LayersMaskController.AudioControllerStepLayerMask;
            // Captured before the query so the log can show whether CalculateMovementSurface
            // changed CurrentSurface.
            var before=player.CurrentSurface;
            var query=player.CalculateMovementSurface();
            RaycastHit nearest=default;
            // Replays the native nearest-hit lookup with the same start, end, distance and mask,
            // so its result can be compared with nativeHit.
            var hasHit=NonAllocLineCaster.GetNearestHit(center,end,ref nearest,distance,mask);
            // RaycastAll returns hits in no set order, hence the sort by distance before logging.
            var allHits=Physics.RaycastAll(center,end-center,distance,mask,QueryTriggerInteraction.UseGlobal);
            Array.Sort(allHits,static(a,b)=>a.distance.CompareTo(b.distance));
            var currentSet=AccessTools.Field(typeof(EFT.Player),"_currentSet")?.GetValue(player) as EFT.SurfaceSet;
            var layer=AccessTools.Field(typeof(EFT.Player),"_specificStepAudioController")?.GetValue(player)
                as Audio.AmbientSubsystem.PlayerStepLayerAudioController;
            var seasonStatus=Seasons.Controller!=null?Seasons.Controller.Status.ToString():"<none>";
            Plugin.Log.LogDebug(Tag+$"map={ArenaMapRaid.CurrentMap.Key} position={V(player.Position)} ray={V(center)} -> {V(end)} mask={mask.value} queriesHitTriggers={Physics.queriesHitTriggers} current={before} afterQuery={player.CurrentSurface} nativeHit={query.Item1} queriedSurface={query.Item2} allHitCount={allHits.Length} nativeBufferCapacity={NonAllocLineCaster._nearestRayHits.Length}");
            Plugin.Log.LogDebug(Tag+$"environment={player.Environment} underRoof={player.IsUnderRoof} cameraUnderRain={RainController.IsCameraUnderRain} season={seasonStatus} currentSet={currentSet?.Surface.ToString()??"<none>"} runBank={Bank(currentSet?.RunSoundBank)} duckBank={Bank(currentSet?.DuckSoundBank)} sprintBank={Bank(currentSet?.SprintSoundBank)}");
            if(layer!=null)
            {
                layer.TryGetBank(CommonAssets.Scripts.Audio.EAudioMovementState.Run,out var seasonRunBank);
                Plugin.Log.LogDebug(Tag+$"seasonLayerRun={Bank(seasonRunBank)} layerSurface={layer._currentSurface} layerUnderRoof={layer._isUnderRoof} layerSourceInit={layer._isSourceInit} overallMultiplier={F(layer._overallVolumeMultiplier)}");
            }
            var weather=EFT.Weather.WeatherController.Instance;
            Plugin.Log.LogDebug(Tag+$"rain={(weather?.WeatherCurve!=null?F(weather.WeatherCurve.Rain):"<none>")} wetting={F(RainController.Wetting)} rainIntensity={RainController.IntensityType} minLyingWater={(weather!=null?F(weather.MinLyingWater):"<none>")} shaderWaterLevel={F(Shader.GetGlobalFloat("_WaterLevel"))}");
            if(hasHit&&nearest.collider!=null) LogHit("nativeQueryReplay",nearest);
            else Plugin.Log.LogDebug(Tag+"nativeQueryReplay=<no hit>");
            for(var i=0;i<allHits.Length;i++)LogHit("allSorted["+i+"]",allHits[i]);
        }
        catch(Exception ex){Plugin.Log.LogWarning(Tag+"probe failed: "+ex);}
    }
    private static void LogHit(string label,RaycastHit hit)
    {
        var collider=hit.collider;
        if(collider==null)return;
        var direct=collider.GetComponent<BaseBallistic>();
        // Starts the search at the parent, so "parentOnly" shows a ballistic component found above
        // the collider's own object, never one on the collider itself.
        var parent=collider.transform.parent!=null?collider.transform.parent.GetComponentInParent<BaseBallistic>():null;
        Plugin.Log.LogDebug(Tag+label+" distance="+F(hit.distance)+" point="+V(hit.point)+
            " collider='"+collider.gameObject.scene.name+"/"+Path(collider.transform)+"' instance="+
            collider.GetInstanceID()+" type="+collider.GetType().Name+" layer="+collider.gameObject.layer+
            "/"+LayerMask.LayerToName(collider.gameObject.layer)+" enabled="+collider.enabled+
            " trigger="+collider.isTrigger+" direct="+Describe(direct)+" parentOnly="+Describe(parent));
    }
    private static string Describe(BaseBallistic value)
    {
        if(value==null)return "<none>";
        // Material and preset appear only for BallisticCollider instances.
        var material=value is BallisticCollider ballisticCollider ? ",material="+ballisticCollider.TypeOfMaterial+",preset="+ballisticCollider._presetId : "";
        return value.GetType().Name+"(surface="+value.SurfaceSound+material+",path="+Path(value.transform)+")";
    }
    private static string Bank(EFT.SoundBank bank)
    {
        if(bank==null)return "<none>";
        // Walks environments, distance groups and clips in order and names the first non-null clip
        // as a sample; null arrays or entries are skipped.
        foreach(var environment in bank.Environments??Array.Empty<EFT.EnvironmentVariety>())
        foreach(var distance in environment?.Clips??Array.Empty<EFT.DistanceVarity>())
        foreach(var clip in distance?.Clips??Array.Empty<AudioClip>())
            if(clip!=null)return bank.name+"[example="+clip.name+"]";
        return bank.name+"[no clips]";
    }
    /// <summary>
    /// Invariant culture with at most three decimals, so 1.23456 logs as "1.235" whatever the local
    /// number format.
    /// </summary>
    private static string F(float value)=>value.ToString("0.###",CultureInfo.InvariantCulture);
    private static string V(Vector3 value)=>"("+F(value.x)+","+F(value.y)+","+F(value.z)+")";
    /// <summary>
    /// Builds the hierarchy path from the root down, e.g. "Root/Child/Leaf".
    /// </summary>
    private static string Path(Transform value){var path=value.name;while(value.parent!=null){value=value.parent;path=value.name+"/"+path;}return path;}
}
