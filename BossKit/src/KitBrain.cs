/*
 * Drives a body through the stock PlayerAI hooks: the kit's own code sets facing and move ratio
 * with SetMove or Face, writing the private base fields through Harmony field refs. RequestAttack
 * checks the index against the Player's private attack list before storing it. GetAttackToStart
 * hands it to the stock code, and OnAttack clears it, so each request starts at most one attack.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BossKit
{
    /// <summary>Per-body PlayerAI: movement and attack requests are set from outside and read back by the stock AI hooks.</summary>
    public class KitBrain : PlayerAI
    {
        /// <summary>
        /// Direct references to private PlayerAI fields, so writes go straight into the base class
        /// state.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAI, Vector2> s_face = AccessTools.FieldRefAccess<PlayerAI, Vector2>("m_faceDirection");
        private static readonly AccessTools.FieldRef<PlayerAI, float> s_move = AccessTools.FieldRefAccess<PlayerAI, float>("m_moveRatio");

        public int RequestedAttack = -1;

        public void SetMove(Vector2 dir, float ratio)
        {
            // Near-zero directions keep the previous facing; the ratio is clamped, so 1.4 becomes
            // 1 and -0.5 becomes 0.
            if (dir.sqrMagnitude > 0.0001f)
                s_face(this) = dir.normalized;
            s_move(this) = Mathf.Clamp01(ratio);
        }

        public void Face(Vector2 dir)
        {
            // Move ratio 0 turns the body without walking, and PlayerMovement is turned as well
            // when present.
            SetMove(dir, 0f);
            if (dir.sqrMagnitude > 0.0001f)
            {
                PlayerMovement m = GetComponent<PlayerMovement>();
                if (m != null)
                    m.SetDirection(dir.normalized);
            }
        }

        public void Stop()
        {
            SetMove(Vector2.zero, 0f);
            RequestedAttack = -1;
        }

        public bool RequestAttack(int index)
        {
            Player p = GetComponent<Player>();
            Health h = GetComponent<Health>();
            if (p == null || h == null || !h.IsAlive())
                return false;
            List<AttackData> attacks;
            try { attacks = Util.Get<List<AttackData>>(p, "m_attacks"); }
            catch (Exception e) { Kit.Log.WarnOnce("request attack", e); return false; }
            // Out-of-range or missing lists refuse the request and leave any earlier request in
            // place.
            if (attacks == null || index < 0 || index >= attacks.Count)
                return false;
            RequestedAttack = index;
            return true;
        }

        /// <summary>
        /// Returns -1 while nothing is requested.
        /// </summary>
        public override int GetAttackToStart() { return RequestedAttack; }

        public override void OnAttack()
        {
            // Clears the request once an attack starts, so it does not repeat.
            RequestedAttack = -1;
        }

        private void Update()
        {
        }
    }
}
