using System;
using BepInEx;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace WizardBoss;

// The ward: a circle Vael is held in while she channels. A hit from the hero shoves her
// away from its source with an impulse sized by her own drag, and stepping out through the
// breach rings her out.
internal sealed class Ward
{
    readonly VaelBoss m_boss;

    // Set once Vael leaves through the breach; ResetCast clears it.
    public bool RingOut;
    public Vector2 RingOutDir;

    // Per-shove and per-step state.
    public float LastShove = -100;
    bool m_holdSoundDue;
    public float GlideLeft;
    public int Shoves, Holds;

    // Hold sound dedup: a hold in the same 15 degree slot within a short gap does not sound again.
    public int FlashSeg = -1;
    public float FlashAt = -10;

    // Vael's own drag constants, read by field name; 20 is the fallback when they cannot be read.
    static readonly AccessTools.FieldRef<PlayerMovement, float> s_decel = AccessTools.FieldRefAccess<PlayerMovement, float>("m_decelerationFinal");
    static readonly AccessTools.FieldRef<PlayerMovement, float> s_speed = AccessTools.FieldRefAccess<PlayerMovement, float>("m_speedMaxFinal");
    static readonly AccessTools.FieldRef<PlayerMovement, float> s_friction = AccessTools.FieldRefAccess<PlayerMovement, float>("m_frictionFinal");

    public Ward(VaelBoss boss) { m_boss = boss; }

    public void ResetCast()
    {
        LastShove = -100;
        RingOut = false;
        FlashSeg = -1;
        FlashAt = -10;
        GlideLeft = 0;
        m_holdSoundDue = false;
    }

    public static float DecayK(PlayerMovement move)
    {
        try
        {
            float speed = s_speed(move);
            float stop = s_decel(move);
            // Decay rate as deceleration over top speed; a top speed near zero or no deceleration
            // falls through to 20 rather than dividing by it.
            if (speed > 0.01f && stop > 0) return stop / speed;
        }
        catch (Exception ex) { Kit.Log.WarnOnce("vael decay k", ex); }
        return 20;
    }

    public static string Ratios(PlayerMovement move)
    {
        try
        {
            float speed = s_speed(move);
            return $"decel/speedMax {(speed > 0 ? s_decel(move) / speed : 0f)}, friction/speedMax {(speed > 0 ? s_friction(move) / speed : 0f)}";
        }
        catch (Exception ex) { return "unreadable (" + ex.Message + ")"; }
    }

    // The impulse that buys d of travel under the kit's decay: d * k / (1 - ff) with
    // ff = clamp(k * dt, 0, 0.95).
    public static float ImpulseFor(float d, float k, float dt)
    {
        // The clamp keeps the divisor at 0.05 or above; for example k = 20 and dt = 0.02 give ff =
        // 0.4, so d = 0.5 needs 0.5 * 20 / 0.6 ≈ 16.7.
        float ff = Mathf.Clamp(k * dt, 0, 0.95f);
        return d * k / (1 - ff);
    }

    const float Cooldown = 0.25f;

    public BossKit.HitVerdict Filter(Health health, DamageInfo info, bool hitFriendly)
    {
        try
        {
            var life = m_boss.LifeBody;
            if (life == null || !m_boss.InChannel || RingOut || info == null || info.m_isDamageFromStatus)
                return BossKit.HitVerdict.Allow;
            if (!BossKit.KitHealth.IsHeroHit(info)) return BossKit.HitVerdict.Allow;

            float now = m_boss.UnpausedTime;
            float since = now - LastShove;
            // The hit itself still lands; only the shove is skipped.
            if (since < Cooldown) return BossKit.HitVerdict.Allow; // same volley

            // Quick repeats shove less; after 1.6 s the distance is back to 0.5. Standing dusted
            // scales the distance by 0.7.
            float distance = since >= 1.6f ? 0.5f
                : Mathf.Clamp(0.6f * since, 0.15f, 0.6f);
            bool dusted = m_boss.HeroDusted();
            if (dusted) distance *= 0.7f;

            Vector2 vael = life.transform.position;
            // Pushed away from whoever fired; if Vael sits on that point, from the cast centre
            // instead, and failing both, to the right, so Normalize never sees a zero vector.
            Vector2 away = vael - (Vector2)info.m_source.m_sourceOwnerPlayer.transform.position;
            if (away.sqrMagnitude < 1e-4f) away = vael - (Vector2)m_boss.World(m_boss.CastCentre);
            if (away.sqrMagnitude < 1e-4f) away = Vector2.right;
            away.Normalize();

            // The distance is scaled by the rim unit for this direction before conversion, and the
            // impulse is sized from Vael's own decay rate, so the shove covers about that
            // distance however her drag is tuned.
            float k = ImpulseFor(distance * Geo.RimUnit(away), DecayK(life.Movement), Time.fixedDeltaTime);
            life.Movement.AddImpulse(away * k);
            LastShove = now;
            ++Shoves;
            VaelCues.Play(VaelCues.Shove, life.transform);
            if (Shoves <= 40) BossKit.KitSelfTest.Note("shove " + distance.ToString("0.00") + " rim" + (dusted ? " (dusted)" : ""));
        }
        catch (Exception ex) { Kit.Log.WarnOnce("vael shove", ex); }
        return BossKit.HitVerdict.Allow;
    }

    // Steer and rim hold while channelling; the top wall clamp always.
    public Vector3? OnFixedStep()
    {
        var life = m_boss.LifeBody;
        if (life == null || life.Body == null) return null;
        float dt = Time.fixedDeltaTime;
        var velocity = life.Body.velocity;
        var vael = m_boss.RoomLocal(life.transform.position);

        bool glideSet = false;
        if (m_boss.InChannel && !RingOut)
        {
            var centre = m_boss.CastCentre;
            if (GlideLeft > 0)
            {
                // Glide: steer onto the centre over the remaining glide time.
                velocity = (centre - vael) / Mathf.Max(dt, GlideLeft);
                GlideLeft -= dt;
                glideSet = true;
            }
            // Rest drift: a while after the last shove, drift straight at the centre unless Vael
            // is already on it.
            else if (m_boss.UnpausedTime - LastShove > 1.6f)
            {
                Vector2 to = centre - vael;
                if (Geo.ToCircle(vael, centre).magnitude > 0.02f && to.sqrMagnitude > 1e-6f)
                {
                    float toward = to.magnitude;
                    Vector2 dir = to / toward;
                    // A quarter of the rim unit, clamped so the last step lands on the centre.
                    float drift = 0.25f * Geo.RimUnit(dir);
                    // Capping the speed at toward / dt makes the final step end exactly on the
                    // centre instead of passing it.
                    velocity = dir * Mathf.Min(drift, toward / dt);
                    glideSet = true;
                }
            }
        }
        // Never lifted past the top wall.
        if (velocity.y > 0 && vael.y + velocity.y * dt > 38f)
        {
            // Cuts the upward speed so the step ends at y = 38; already above it, the upward speed
            // becomes zero.
            velocity.y = Mathf.Max(0, (38f - vael.y) / dt);
            glideSet = true;
        }

        if (m_boss.InChannel && !RingOut)
        {
            Vector2 centreNow = m_boss.CastCentre;
            // Rim checks use the position after this step's velocity, so Vael is caught before
            // crossing rather than after.
            Vector2 stepped = vael + (Vector2)velocity * dt;
            Vector2 rel = Geo.ToCircle(stepped, centreNow);
            float rim = rel.magnitude;
            float angle = Geo.Angle(rel);
            // Escape needs 0.98 of the rim inside the breach, while the hold starts at 0.95
            // outside it, so inside the breach Vael can move past 0.95 freely.
            if (rim >= 0.98f && m_boss.Breach.Inside(angle))
            {
                RingOut = true;
                Vector2 away = stepped - centreNow;
                RingOutDir = away.sqrMagnitude > 1e-6f ? away.normalized : Vector2.down;
            }
            else if (rim > 0.95f && !m_boss.Breach.Inside(angle))
            {
                // Hold at the rim and drop the outward part of the velocity, so Vael slides along it.
                Vector2 held = Geo.FromCircle(rel / rim * 0.95f, centreNow);
                var w = m_boss.World(held);
                var t = life.transform;
                var held3 = new Vector3(w.x, w.y, t.position.z);
                t.position = held3;
                life.Body.position = held3;
                Vector2 n = Geo.RimNormal(angle);
                float outward = Vector2.Dot(velocity, n);
                if (outward > 0) velocity -= (Vector3)(n * outward);
                glideSet = true;
                // 24 slots of 15 degrees; the clamp keeps an angle of exactly 360 or a negative
                // value in range.
                int seg = Mathf.Clamp((int)(angle / 15f), 0, 23);
                // Sound again only on a new slot or after a short gap.
                if (m_boss.UnpausedTime - FlashAt > 0.12f || seg != FlashSeg)
                {
                    m_holdSoundDue = true;
                    ++Holds;
                }
                FlashSeg = seg;
                FlashAt = m_boss.UnpausedTime;
            }
        }
        // Null means this step set no velocity of its own.
        return glideSet ? new Vector3(velocity.x, velocity.y, 0) : null;
    }

    // Plays the hold sound the fixed step queued.
    public void UpdateSounds(Transform at)
    {
        if (m_holdSoundDue)
        {
            m_holdSoundDue = false;
            VaelCues.Play(VaelCues.WardHold, at);
            if (Holds <= 20) BossKit.KitSelfTest.Note("ward hold");
        }
    }
}
