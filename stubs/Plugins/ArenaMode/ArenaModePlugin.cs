// Stand-in for the ArenaMode plugin ("com.vallerel.ArenaMode"): the menu's Arena selection
// (ArenaMode.Session.ArenaMenuSelection.IsSelectedFor(RaidSettings), found through the plugin
// instance's assembly) and the labels of ported maps on the selection map
// (ArenaMode.Session.ArenaPortedMapPresentation: Create, _target, Refresh), which the client patches.
using System;
using BepInEx;
using EFT;
using UnityEngine;

namespace ArenaMode
{
    [BepInPlugin("com.vallerel.ArenaMode", "ArenaMode", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}

namespace ArenaMode.Session
{
    /// <summary>Which location the menu's Arena mode has selected (none until the menu selects one).</summary>
    public static partial class ArenaMenuSelection
    {
        private static volatile string _selectedLocationId;

        public static void Select(string locationId) => _selectedLocationId = locationId;

        public static void Clear() => _selectedLocationId = null;

        /// <summary>True when these raid settings are for the location Arena mode has selected.</summary>
        public static bool IsSelectedFor(RaidSettings raidSettings)
        {
            string selected = _selectedLocationId;
            if (raidSettings == null || string.IsNullOrEmpty(selected)) return false;
            string location = raidSettings.SelectedLocation?.Id ?? raidSettings.LocationId;
            return string.Equals(location, selected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A ported map's label on the location-selection map: a RectTransform under the map's
    /// container, placed at a normalized point (_target) of that container.
    /// </summary>
    public partial class ArenaPortedMapPresentation
    {
        private readonly RectTransform _label;
        private readonly string _text;
        private Vector2 _target;

        private ArenaPortedMapPresentation(RectTransform label, string text, Vector2 target)
        {
            _label = label;
            _text = text;
            _target = target;
        }

        public string MapId { get; private set; }

        /// <summary>
        /// Creates the label of <paramref name="mapId"/> under <paramref name="container"/>, centred on
        /// <paramref name="anchor"/>'s anchor box and moved by <paramref name="offset"/> (normalized units).
        /// </summary>
        public static ArenaPortedMapPresentation Create(string mapId, RectTransform anchor, RectTransform container, string text, Vector2 offset)
        {
            if (container == null) throw new ArgumentNullException(nameof(container));
            var target = (anchor == null ? new Vector2(0.5f, 0.5f) : (anchor.anchorMin + anchor.anchorMax) * 0.5f) + offset;
            var labelObject = new GameObject("ArenaMode_Label_" + mapId, typeof(RectTransform));
            var label = (RectTransform)labelObject.transform;
            label.SetParent(container, false);
            var presentation = new ArenaPortedMapPresentation(label, text, target) { MapId = mapId };
            presentation.Refresh();
            return presentation;
        }

        /// <summary>Places the label at _target.</summary>
        public void Refresh()
        {
            if (_label == null) return;
            _label.anchorMin = _target;
            _label.anchorMax = _target;
            _label.anchoredPosition = Vector2.zero;
        }
    }
}
