/*
 * Harmony prefix on PlayerStatusManager.AddStatus that skips the original, so the status is not
 * added, when it is the stone dust template and VaelStations.RefuseDust agrees; any exception lets
 * it through.
 */
using System;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>Refuses the stone dust status when the stations say so.</summary>
    internal static class WizardPatches
    {
        [HarmonyPatch(typeof(PlayerStatusManager), "AddStatus")]
        [HarmonyPrefix]
        static bool StoneDustImmunity(PlayerStatusManager __instance, Status status)
        {
            try
            {
                if (status != null && Templates.StoneDust != null && status == Templates.StoneDust && VaelStations.RefuseDust(__instance))
                    return false;
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael dust immunity", e); }
            return true;
        }
    }
}
