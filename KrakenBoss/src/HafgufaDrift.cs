/*
 * Pushes loose bodies sideways on every physics step so they drift at a speed set by the boss's
 * deck value and phase. It also offers Shove, a one-off push. FixedUpdate has the boss fill a
 * reused body list, then reads each body's private movement tuning through Harmony field refs.
 * Impulse turns the target drift into an x impulse for that step, just large enough to offset what
 * damping and friction take away.
 */
using System;
using System.Collections.Generic;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace KrakenBoss
{
    public sealed class HafgufaDrift : MonoBehaviour
    {
        internal HafgufaBoss Boss;
        /// <summary>
        /// Reused buffer handed to Boss.LooseBodies on each step and then iterated, so no new list
        /// is made per frame.
        /// </summary>
        private readonly List<Player> m_bodies = new List<Player>();

        private static readonly AccessTools.FieldRef<PlayerMovement, float> s_damp = AccessTools.FieldRefAccess<PlayerMovement, float>("m_dampening");
        private static readonly AccessTools.FieldRef<PlayerMovement, float> s_accel = AccessTools.FieldRefAccess<PlayerMovement, float>("m_accelerationFinal");
        private static readonly AccessTools.FieldRef<PlayerMovement, float> s_speedMax = AccessTools.FieldRefAccess<PlayerMovement, float>("m_speedMaxFinal");
        private static readonly AccessTools.FieldRef<PlayerMovement, float> s_friction = AccessTools.FieldRefAccess<PlayerMovement, float>("m_frictionFinal");
        private static readonly AccessTools.FieldRef<PlayerMovement, Vector2> s_face =
            AccessTools.FieldRefAccess<PlayerMovement, Vector2>("m_faceDirection");

        // Per-step push that keeps a body drifting at `drift` against the
        // damping along its face direction and the friction across it.
        internal static float Impulse(float drift, float dampFace, float frictionPerSpeed, Vector2 face, float accel, float dt)
        {
            if (face.sqrMagnitude < 0.0001f)
                face = Vector2.right;
            face.Normalize();
            Vector2 side = new Vector2(-face.y, face.x);
            // bleed is the share of x speed lost per step: damping weighted by face.x² plus
            // friction weighted by side.x². Facing (1,0) gives dampFace*dt, and facing (0,1) gives
            // frictionPerSpeed*dt.
            float bleed = Mathf.Min((dampFace * face.x * face.x + frictionPerSpeed * side.x * side.x) * dt, Tuning.KdtCap);
            if (bleed <= 0f)
                return 0f;
            // Steady state: if (v+i)(1-bleed)=v then i=v*bleed/(1-bleed). For drift 2 and bleed
            // 0.2 that is 2*0.2/0.8 = 0.5 per step.
            float impulse = drift * bleed / (1f - bleed);
            // Never more push than a fraction of the body's own acceleration.
            float cap = Tuning.ImpulseClampOfAccel * accel * dt;
            return Mathf.Clamp(impulse, -cap, cap);
        }

        private void FixedUpdate()
        {
            try
            {
                if (Boss == null || !Boss.DriftOn)
                    return;
                // Phase is clamped to 1..3 before indexing DriftMax, and the sign of Deck.L sets
                // the drift direction.
                float drift = Boss.Deck.L * Tuning.DriftMax[Mathf.Clamp(Boss.Phase, 1, 3)];
                if (Mathf.Abs(drift) < 0.01f)
                    return;
                Boss.LooseBodies(m_bodies);
                float dt = Time.fixedDeltaTime;
                foreach (Player p in m_bodies)
                {
                    PlayerMovement mv = p.GetComponent<PlayerMovement>();
                    if (mv == null || !mv.enabled)
                        continue;
                    float speedMax = s_speedMax(mv);
                    // Guards the division that turns friction into friction per unit of max speed.
                    if (speedMax <= 0.01f)
                        continue;
                    float impulse = Impulse(drift, s_damp(mv), s_friction(mv) / speedMax, s_face(mv), s_accel(mv), dt);
                    if (impulse != 0f)
                        mv.AddImpulse(new Vector2(impulse, 0f));
                }
            }
            catch (Exception ex) { Plugin.Ctx.Log.WarnOnce("drift", ex); }
        }

        internal static void Shove(List<Player> bodies, Vector2 dir, float speed, float time)
        {
            foreach (Player p in bodies)
            {
                PlayerMovement mv = p != null ? p.GetComponent<PlayerMovement>() : null;
                if (mv != null)
                    mv.Push(dir.normalized * speed, time);
            }
        }
    }
}
