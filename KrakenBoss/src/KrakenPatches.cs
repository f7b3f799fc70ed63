using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BossKit;

namespace KrakenBoss
{
    // ---------------------------------------------------------------
    // Pathfinding on the deck. The room's pathfinder region is
    // overridden with the deck hull, both when the hull is set and
    // whenever InitPathfinder runs again for that room.
    // ---------------------------------------------------------------

    internal static class KrakenPatches
    {
        internal static bool Active;

        /// <summary>
        /// Keyed by the room's instance ID; each stored array is a private copy.
        /// </summary>
        private static readonly Dictionary<int, Vector2[]> s_hulls =
            new Dictionary<int, Vector2[]>();

        // Applies the hull to the room at once and records it, so the
        // Harmony patch below applies it again to a pathfinder built later.
        internal static void SetHull(Room room, Vector2[] localHull)
        {
            if (room == null || localHull == null) return;
            // Copies are stored and passed on so a caller changing its array afterwards does not
            // change the stored hull.
            s_hulls[room.GetInstanceID()] = (Vector2[])localHull.Clone();
            room.OverridePathfinderPoints((Vector2[])localHull.Clone());
        }

        // Forgets the hull recorded for a room.
        internal static void ClearHull(int roomId)
        {
            s_hulls.Remove(roomId);
        }

        // Runs first among the InitPathfinder patches and applies the
        // recorded hull of the room, if there is one.
        [HarmonyPatch(typeof(Room), "InitPathfinder")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void FreshHull(Room __instance)
        {
            try
            {
                // Cheap exit for every room while no hull is recorded.
                if (__instance == null || s_hulls.Count == 0) return;
                Vector2[] hull;
                if (s_hulls.TryGetValue(__instance.GetInstanceID(), out hull))
                    __instance.OverridePathfinderPoints((Vector2[])hull.Clone());
            }
            catch (Exception e)
            {
                // Exceptions are swallowed so a failing hull never stops the room's own
                // InitPathfinder.
                if (Plugin.Ctx != null)
                    Plugin.Ctx.Log.WarnOnce("hafgufa pathfinder hull", e);
            }
        }
    }
}
