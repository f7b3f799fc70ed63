/*
 * Intercepts the bot hero's boss-fight update while the dragon boss is the bot's boss. When the
 * boss offers a cover spot for the bot's position and speed, the bot paths to that spot or, once
 * within 2 units, stands still, and the normal update is skipped. In every other case, including
 * errors, the normal update runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>
    /// Firewash target cover. While the boss offers a cover spot, a hunter
    /// already there holds still, and anyone else runs to it.
    /// </summary>
    internal static class IgnisBotPatch
    {
        // Private members of the vanilla class.
        static readonly AccessTools.FieldRef<BotHero, Boss> s_boss = AccessTools.FieldRefAccess<BotHero, Boss>("m_boss");
        /// <summary>
        /// Read after SeekPathTarget runs, to get the direction that call chose.
        /// </summary>
        static readonly AccessTools.FieldRef<BotHero, Vector2> s_pathDirection = AccessTools.FieldRefAccess<BotHero, Vector2>("m_pathDirection");
        static readonly MethodInfo s_seek = AccessTools.Method(typeof(BotHero), "SeekPathTarget", new Type[] { typeof(Vector2), typeof(bool) });
        static readonly MethodInfo s_runSmooth = AccessTools.Method(typeof(BotHero), "RunSmooth", new Type[] { typeof(Vector2) });

        internal static bool Active;

        [HarmonyPatch(typeof(BotHero), "UpdateBossFightKourok")]
        [HarmonyPrefix]
        static bool HideFromFirewash(BotHero __instance, ref bool __result)
        {
            try
            {
                IgnisBoss ignis = s_boss(__instance) as IgnisBoss;
                if (ignis == null || s_seek == null || s_runSmooth == null)
                {
                    // Returning true lets the normal update run unchanged for other bosses or when
                    // a private method could not be found.
                    return true;
                }

                Vector2 here = __instance.transform.position;
                PlayerMovement move = __instance.GetComponent<PlayerMovement>();
                float speed = move != null ? move.GetSpeedMax() : 0f;

                Vector2 cover;
                // A measured top speed of 1 or less is replaced with Tuning.BotHeroSpeed.
                if (!ignis.BotCoverSpot(here, speed > 1f ? speed : Tuning.BotHeroSpeed, out cover))
                {
                    return true;
                }

                Vector2 direction = Vector2.zero;
                if ((cover - here).magnitude > 2f)
                {
                    s_seek.Invoke(__instance, new object[] { cover, false });
                    direction = s_pathDirection(__instance);
                }

                // A zero direction is passed when the bot is already at the spot, which holds it
                // still. __result true with a false return skips the normal update.
                s_runSmooth.Invoke(__instance, new object[] { direction });
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                if (Plugin.Ctx != null)
                {
                    Plugin.Ctx.Log.WarnOnce("ignis bot cover", e);
                }
                return true;
            }
        }
    }
}
