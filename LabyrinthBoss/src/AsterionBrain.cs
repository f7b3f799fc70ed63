using HarmonyLib;
using UnityEngine;

namespace LabyrinthBoss
{
    // Player-style AI whose movement and attack choice are set from outside; the
    // m_faceDirection/m_moveRatio fields of PlayerAI are written through field refs.
    public class AsterionBrain : PlayerAI
    {
        static readonly AccessTools.FieldRef<PlayerAI, Vector2> s_face = AccessTools.FieldRefAccess<PlayerAI, Vector2>("m_faceDirection");
        static readonly AccessTools.FieldRef<PlayerAI, float> s_move = AccessTools.FieldRefAccess<PlayerAI, float>("m_moveRatio");
        internal int RequestedAttack = -1;   // -1 = none

        public void SetMove(Vector2 dir, float ratio) {
            // A near-zero direction keeps the previous facing instead of normalizing noise.
            if (dir.sqrMagnitude > 1e-4f) {
                s_face(this) = dir.normalized;
            }
            // The ratio is clamped to 0..1, so a negative value stops movement.
            s_move(this) = Mathf.Clamp01(ratio);
        }

        public override int GetAttackToStart() { return RequestedAttack; }
        /// <summary>
        /// The request is cleared once the attack starts, so each request fires only once.
        /// </summary>
        public override void OnAttack() { RequestedAttack = -1; }
        /// <summary>
        /// The empty Update is declared here so this class supplies its own Update.
        /// </summary>
        void Update() { }
    }
}
