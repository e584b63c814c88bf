// Stand-in for the game's assembly (Assembly-CSharp): the exfiltration points of a location and
// the controller that enables the ones the backend lists (matched on Settings.Name). Only the
// members the ArenaMapPort client calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EFT.Interactive;
using UnityEngine;

namespace EFT.Interactive
{
    public enum EExfiltrationStatus { NotPresent = 1, UncompleteRequirements, Countdown, RegularMode, Hidden }

    public partial class ExitTriggerSettings
    {
        public string Name;
        public float Chance;
        public float ExfiltrationTime;
        public string EntryPoints;
    }

    /// <summary>An exit: a trigger box with settings; the controller sets its status.</summary>
    public partial class ExfiltrationPoint : MonoBehaviour
    {
        public ExitTriggerSettings Settings = new ExitTriggerSettings();
        public EExfiltrationStatus Status = EExfiltrationStatus.NotPresent;
        public string[] EligibleEntryPoints = new string[0];

        public void LoadSettings(BackendExitTriggerSettings settings)
        {
            Settings.Chance = settings.Chance;
            Settings.ExfiltrationTime = settings.ExfiltrationTime;
            Settings.EntryPoints = settings.EntryPoints;
            EligibleEntryPoints = string.IsNullOrEmpty(settings.EntryPoints)
                ? new string[0]
                : settings.EntryPoints.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Status = EExfiltrationStatus.RegularMode;
        }
    }

    /// <summary>The backend's description of one exit of the raid.</summary>
    public partial class BackendExitTriggerSettings
    {
        public string Name;
        public float Chance = 100f;
        public float ExfiltrationTime = 8f;
        public string EntryPoints;
    }
}

namespace EFT
{
    /// <summary>Registers the scene's exits: a point the backend lists is enabled, others stay NotPresent.</summary>
    public partial class ExfiltrationController
    {
        public ExfiltrationPoint[] ExfiltrationPoints { get; private set; } = new ExfiltrationPoint[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitAllExfiltrationPoints(BackendExitTriggerSettings[] settings, bool justLoadSettings = false, string disabledScavExits = "")
        {
            var points = new List<ExfiltrationPoint>();
            foreach (var point in UnityEngine.Object.FindObjectsOfType<ExfiltrationPoint>())
            {
                if (point == null) continue;
                BackendExitTriggerSettings match = null;
                if (settings != null)
                    foreach (var s in settings)
                        if (s != null && s.Name == point.Settings.Name) { match = s; break; }
                if (match == null) { point.Status = EExfiltrationStatus.NotPresent; continue; }
                point.LoadSettings(match);
                points.Add(point);
            }
            ExfiltrationPoints = points.ToArray();
        }
    }
}
