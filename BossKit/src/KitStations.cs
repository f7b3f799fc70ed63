using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>Maps a boss action panel back to its <see cref="KitStation"/>.</summary>
    public static class KitStations
    {
        /// <summary>
        /// Keyed by the panel's Unity instance ID, so one panel maps to at most one station and a
        /// later Register for the same panel replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<int, KitStation> s_stations = new Dictionary<int, KitStation>();

        internal static void Register(KitStation s)
        {
            if (s == null || s.Trap == null) return;
            s_stations[s.Trap.GetInstanceID()] = s;
        }

        internal static void Unregister(KitStation s)
        {
            if (s == null || s.Trap == null) return;
            KitStation cur;
            int id = s.Trap.GetInstanceID();
            // Removes the entry only if it still points at this station, so unregistering a
            // replaced station leaves its successor in place.
            if (s_stations.TryGetValue(id, out cur) && cur == s) s_stations.Remove(id);
        }

        /// <summary>The <see cref="KitStation"/> mounted on this panel, or null.</summary>
        public static KitStation Of(PropTrap trap)
        {
            KitStation s;
            // A stored entry whose station compares equal to null is treated as absent.
            return trap != null && s_stations.TryGetValue(trap.GetInstanceID(), out s) && s != null ? s : null;
        }

        /// <summary>
        /// True while any panel is registered or any prop is marked human-only.
        /// </summary>
        internal static bool Any { get { return s_stations.Count > 0 || s_humanOnly.Count > 0; } }
        private static readonly HashSet<int> s_humanOnly = new HashSet<int>();

        /// <summary>Mark this prop as usable by humans only.</summary>
        public static void MarkHumanOnly(Prop prop)
        {
            // A set, so marking a prop twice has no extra effect and one Unmark clears it.
            if (prop != null) s_humanOnly.Add(prop.GetInstanceID());
        }

        /// <summary>Remove the human-only mark from a prop.</summary>
        public static void Unmark(Prop prop)
        {
            if (prop != null) s_humanOnly.Remove(prop.GetInstanceID());
        }

        internal static bool IsHumanOnlyProp(Prop prop)
        {
            return prop != null && s_humanOnly.Contains(prop.GetInstanceID());
        }
    }
}
