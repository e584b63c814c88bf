/*
 * Describes how each arena map's ambient audio is laid out: player census, group-to-mixer routes
 * and which volume buses they feed. Both constructors reject inconsistent input with
 * ArgumentException, so a bad entry in the static Table surfaces as a type-initialization failure
 * on first use of AmbientAudioProfiles. AmbientAudioProfiles then looks profiles up by map key,
 * maps a bus to its mixer volume parameter name, and reports whether a map's routes use a given
 * bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ArenaMapPort.Client
{
    /// <summary>
    /// One ambient group and the mixer group it is routed to, with how many players it holds.
    /// </summary>
    internal sealed class AmbientGroupRoute
    {
        internal string GroupName { get; }
        internal string MixerPath { get; }
        internal string MixerName { get; }
        internal AmbientBus Bus { get; }
        internal int Members { get; }
        internal bool Effects { get; }
        internal bool ReverbReroute { get; }

        internal AmbientGroupRoute(string groupName, string mixerPath, string mixerName, AmbientBus bus,
            int members, bool effects = false, bool reverbReroute = false)
        {
            // The path must end with the name by ordinal comparison, e.g.
            // "AmbientIn/CommonAmbInEffects" ends with "CommonAmbInEffects"; a path equal to the
            // name, as in bay5's bypass route, also passes. Members must be positive.
            if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(mixerPath)
                || string.IsNullOrEmpty(mixerName) || !mixerPath.EndsWith(mixerName, StringComparison.Ordinal)
                || members <= 0)
            {
                throw new ArgumentException("Ambient group route needs a group name, a mixer path ending in the mixer name and members");
            }
            // Rerouting is only allowed on the route flagged as the effects one.
            if (reverbReroute && !effects)
            {
                throw new ArgumentException("Only the effects group can be rerouted to the reverb bus");
            }
            GroupName = groupName;
            MixerPath = mixerPath;
            MixerName = mixerName;
            Bus = bus;
            Members = members;
            Effects = effects;
            ReverbReroute = reverbReroute;
        }
    }

    internal sealed class AmbientAudioProfile
    {
        internal string MapKey { get; }
        internal string DisplayName { get; }
        internal string RootName { get; }
        internal int Players { get; }
        /// <summary>Players that are active at start; the rest are listed in <see cref="InactivePlayers"/>.</summary>
        internal int ActivePlayers { get; }
        /// <summary>Whether the groups also list the inactive players (Bowl-only shape).</summary>
        internal bool GroupsListInactivePlayers { get; }
        /// <summary>Players registered across the groups: all players when the groups list the inactive ones, else the active ones.</summary>
        internal int GroupedPlayers
        {
            // Example: Bowl lists inactive players, so 33; Equator does not, so 23 of its 25.
            get
            {
                return GroupsListInactivePlayers ? Players : ActivePlayers;
            }
        }
        internal int Groups { get; }
        internal int Controllers { get; }
        internal bool HasShoreline { get; }
        internal bool UsesSeasons { get; }
        internal bool OriginalActivation { get; }
        internal IReadOnlyList<string> InactivePlayers { get; }
        internal IReadOnlyList<string> LoopPlayers { get; }
        internal IReadOnlyList<AmbientGroupRoute> Routes { get; }
        /// <summary>
        /// Recomputed on each access; Distinct keeps first-appearance order of the routes.
        /// </summary>
        internal IReadOnlyList<AmbientBus> Buses => Routes.Select(r => r.Bus).Distinct().ToArray();
        /// <summary>
        /// Single throws unless exactly one route is flagged; the constructor already enforces
        /// that.
        /// </summary>
        internal AmbientGroupRoute EffectsRoute => Routes.Single(r => r.Effects);

        internal AmbientAudioProfile(string mapKey, string displayName, string rootName, int players,
            int activePlayers, int controllers, bool hasShoreline, bool usesSeasons, bool originalActivation,
            string[] inactivePlayers, string[] loopPlayers, AmbientGroupRoute[] routes,
            bool groupsListInactivePlayers = false)
        {
            // Route names must be unique, since IndexOfGroup returns the first match.
            if (routes == null || routes.Length == 0
                || routes.Count(r => r.Effects) != 1
                || routes.Select(r => r.GroupName).Distinct().Count() != routes.Length)
            {
                throw new ArgumentException("A profile needs uniquely named routes and exactly one effects route");
            }
            // Null player lists become empty, so the census checks and the stored lists never see
            // null.
            inactivePlayers = inactivePlayers ?? Array.Empty<string>();
            loopPlayers = loopPlayers ?? Array.Empty<string>();
            // Census rules: inactive names must fill the gap between players and active players,
            // and route members must sum to the grouped count. Example: Bowl 33 - 29 = 4 names and
            // 15 + 18 = 33 members; Equator 25 - 23 = 2 names and 23 members. Without
            // OriginalActivation both name lists must be empty.
            if (players <= 0 || activePlayers <= 0 || players - activePlayers != inactivePlayers.Length
                || routes.Sum(r => r.Members) != (groupsListInactivePlayers ? players : activePlayers)
                || (groupsListInactivePlayers && (!originalActivation || inactivePlayers.Length == 0))
                || controllers < 0 || (!originalActivation && (inactivePlayers.Length != 0 || loopPlayers.Length != 0)))
            {
                throw new ArgumentException("Inconsistent ambient player census for " + mapKey);
            }
            MapKey = mapKey;
            DisplayName = displayName;
            RootName = rootName;
            Players = players;
            ActivePlayers = activePlayers;
            GroupsListInactivePlayers = groupsListInactivePlayers;
            Groups = routes.Length;
            Controllers = controllers;
            HasShoreline = hasShoreline;
            UsesSeasons = usesSeasons;
            OriginalActivation = originalActivation;
            InactivePlayers = inactivePlayers;
            LoopPlayers = loopPlayers;
            Routes = routes;
        }

        /// <summary>
        /// Linear search with ordinal string equality; -1 when no route has that group name.
        /// </summary>
        internal int IndexOfGroup(string groupName)
        {
            for (int i = 0; i < Routes.Count; i++) if (Routes[i].GroupName == groupName) return i;
            return -1;
        }
    }

    internal static class AmbientAudioProfiles
    {
        internal const string OutVolumeParameter = "AmbientOutVolume";
        internal const string InVolumeParameter = "AmbientInVolume";

        /// <summary>
        /// Built by the type initializer, so an inconsistent entry throws there and leaves every
        /// AmbientAudioProfiles member unusable.
        /// </summary>
        private static readonly AmbientAudioProfile[] Table =
        {
            new AmbientAudioProfile("arena_equator", "Equator", "ArenaMapPort_EquatorNativeAudio",
                25, 23, 0, false, false, true, new[] { "far_dogs1", "far_dogs2" }, new[] { "electricity" },
                new[] { new AmbientGroupRoute("CommonAmbientInGroup", "AmbientIn/CommonAmbInEffects",
                    "CommonAmbInEffects", AmbientBus.In, 23, true, true) }),
            new AmbientAudioProfile("arena_bay5", "Bay5", "ArenaMapPort_Bay5NativeAudio",
                24, 24, 1, true, true, false,
                null, null,
                new[] { new AmbientGroupRoute("AmbientPlayersGroup", "AmbientOut/CommonAmbOutEffects",
                        "CommonAmbOutEffects", AmbientBus.Out, 23, true),
                    new AmbientGroupRoute("AmbientSplineEmitterWaterGroup", "CommonAmbOutBypass",
                        "CommonAmbOutBypass", AmbientBus.Out, 1) }),
            new AmbientAudioProfile("arena_airpit", "AirPit", "ArenaMapPort_AirPitNativeAudio",
                26, 26, 0, false, false, true, null, null,
                new[] { new AmbientGroupRoute("CommonAmbientOutGroup", "AmbientOut/CommonAmbOutEffects",
                        "CommonAmbOutEffects", AmbientBus.Out, 4),
                    new AmbientGroupRoute("CommonAmbientInGroup", "AmbientIn/CommonAmbInEffects",
                        "CommonAmbInEffects", AmbientBus.In, 22, true, true) }),
            new AmbientAudioProfile("arena_bowl", "Bowl", "ArenaMapPort_BowlNativeAudio",
                33, 29, 0, false, false, true, new[] { "cracles (2)", "water_drops (4)", "water_drops (1)", "water_drops" }, null,
                new[] { new AmbientGroupRoute("CommonAmbientInGroup", "AmbientIn/CommonAmbInEffects",
                        "CommonAmbInEffects", AmbientBus.In, 15, true, true),
                    new AmbientGroupRoute("CommonAmbientOutGroup", "AmbientOut/CommonAmbOutEffects",
                        "CommonAmbOutEffects", AmbientBus.Out, 18) },
                true),
        };

        internal static IReadOnlyList<AmbientAudioProfile> All => Table;

        /// <summary>
        /// Null or empty keys return false; otherwise the first profile with an equal key wins.
        /// </summary>
        internal static bool TryGet(string mapKey, out AmbientAudioProfile profile)
        {
            profile = null;
            if (string.IsNullOrEmpty(mapKey)) return false;
            foreach (var candidate in Table) if (candidate.MapKey == mapKey) { profile = candidate; return true; }
            return false;
        }

        /// <summary>
        /// Throwing variant of TryGet for callers that require a known map.
        /// </summary>
        internal static AmbientAudioProfile Get(string mapKey)
        {
            if (!TryGet(mapKey, out var profile)) throw new ArgumentException("No ambient audio profile for " + mapKey, nameof(mapKey));
            return profile;
        }

        /// <summary>
        /// Any bus other than In maps to the Out parameter.
        /// </summary>
        internal static string Parameter(AmbientBus bus)
        {
            return bus == AmbientBus.In ? InVolumeParameter : OutVolumeParameter;
        }

        /// <summary>
        /// False for an unknown map; e.g. bay5 routes only to Out, so it does not lease In.
        /// </summary>
        internal static bool LeasesBus(string mapKey, AmbientBus bus)
        {
            return TryGet(mapKey, out var profile) && profile.Buses.Contains(bus);
        }
    }
}
