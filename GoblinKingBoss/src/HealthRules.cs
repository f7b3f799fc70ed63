using System;
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    internal static class HealthRules
    {
        /// <summary>
        /// Both hooks may be left null. Refuse then never blocks a hit, and OnFoot then counts as
        /// not on foot, so he is held above each rung.
        /// </summary>
        public static Func<bool> Refuse, OnFoot;
        // observes every hit before it is filtered; an exception inside the observer cannot
        // lose a hit, the filter proceeds either way.
        public static Action<DamageInfo> Observe;

        // a hit that would carry health past the next threshold fraction is cut down to it.
        // On foot he may be struck just past the rung; otherwise he is held just above it and
        // further hits are refused once he sits there.
        public static HitVerdict Filter(Health h, DamageInfo info, bool hitFriendly)
        {
            try
            {
                if (Observe != null)
                {
                    try { Observe(info); }
                    catch (Exception e) { Plugin.Ctx.Log.WarnOnce("grukk hit observer", e); }
                }
                // Refuse is checked after the observer, so a refused hit is still observed.
                if (Refuse != null && Refuse())
                    return HitVerdict.Cancel;
                bool up = OnFoot != null && OnFoot();
                // The vulnerable animation follows OnFoot on every filtered hit, including hits
                // that are later refused or let through unchanged.
                if (up) h.AnimVulnerableOn(); else h.AnimVulnerableOff();
                float cur = h.GetHealthCurrent();
                float max = h.GetHealthMax();
                float next = NextThreshold(cur, max);
                float amount = info.m_amount;
                // Zero or negative amounts pass untouched and never reach the threshold maths.
                if (amount <= 0f) return HitVerdict.Allow;
                // This compares final damage, after modifiers, resistance and cap. Example: max
                // 300 gives rungs at 200 and 100. At cur 250 a hit dealing 80 final would leave
                // 170, which is below 200.01, so the hit is cut.
                if (cur - Final(h, info, amount) >= next + Tuning.ThresholdMargin)
                    return HitVerdict.Allow;   // does not reach the next rung
                float floor = up
                    ? next - Tuning.ThresholdMargin     // down: just past it
                    : next + Tuning.ThresholdMargin;    // held: just above it
                // When on foot he is cut to just under the rung, so the next hit finds the rung
                // below. When held, a hit that would pass the rung is refused once he is within
                // 0.0001 of the floor.
                if (up)
                {
                    // no rung below: let it land
                    if (next <= 0f) return HitVerdict.Allow;
                }
                else if (cur <= floor + 0.0001f)
                    return HitVerdict.Cancel;
                // find the raw amount whose final damage brings him down to the floor
                info.m_amount = Solve(h, info, amount, cur - floor);
                return HitVerdict.Allow;
            }
            catch (Exception e)
            {
                // A failure anywhere in the filter lets the hit through uncut rather than losing
                // it.
                Plugin.Ctx.Log.WarnOnce("grukk hit filter", e);
                return HitVerdict.Allow;
            }
        }

        // the highest threshold below the current health; zero when none is left.
        public static float NextThreshold(float cur, float max)
        {
            float result = 0f;
            foreach (float fr in Thresholds)
            {
                float v = fr * max;
                // The 1e-05 margin stops a rung that he already sits on from counting as the next
                // one. With no rung strictly below cur, this returns 0.
                if (v < cur - 1e-05f && v > result) result = v;
            }
            return result;
        }

        /// <summary>
        /// Repeats the damage pipeline on a trial amount x, so that Filter and Solve can predict
        /// final damage before the hit is applied.
        /// </summary>
        public static float Final(Health h, DamageInfo info, float x)
        {
            float f = x;
            if (info.m_source != null && info.m_source.m_damageMod != null)
                f = info.m_source.m_damageMod.Modify(f);
            PlayerData hero = SystemLevel.GetHeroPlayerData();
            if (hero != null && info.m_source != null &&
                hero.GameObject != info.m_source.m_sourceOwnerPlayer &&
                hero.GameObject != h.gameObject) f *= SystemBalance.FriendlyDamageMultiplier;
            float r = h.GetDamageResistance();
            if (r > 0f) f /= r;
            // The vulnerable flag and the per-hit cap are read from private fields on Health by
            // name.
            if (Util.Get<bool>(h, "m_vulnerable")) f *= h.GetVulnerableMultiplier();
            float cap = Util.Get<float>(h, "m_maxDamagePerHit");
            if (cap > 0f) f = Mathf.Min(f, cap);
            return f;
        }

        // bisects for the largest raw amount whose final damage does not exceed want.
        public static float Solve(Health h, DamageInfo info, float raw, float want)
        {
            if (want <= 0f) return 0f;
            float lo = 0f, hi = raw;
            // Twenty-four halvings narrow [0, raw] to about raw/16.7 million. Returning lo keeps
            // final damage at or under want, provided Final rises with the amount.
            for (int i = 0; i < 24; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (Final(h, info, m) > want) hi = m; else lo = m;
            }
            return lo;
        }

        /// <summary>
        /// These are fractions of max health, and the order does not matter to NextThreshold.
        /// Adding a fraction adds a rung.
        /// </summary>
        public static readonly float[] Thresholds = { 2f / 3f, 1f / 3f };
    }
}
