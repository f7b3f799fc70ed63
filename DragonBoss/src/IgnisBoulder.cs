using System;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>A rolling boulder. Each frame it sweeps from its last position to the current one; the
    /// first cover hit along the segment, or Ignis himself if reached first, is where it breaks.</summary>
    internal sealed class IgnisBoulder : MonoBehaviour
    {
        private IgnisHoard m_hoard;
        private Vector2 m_last;
        private float m_rollAt;
        private float m_age;
        private bool m_init;

        public void Init(IgnisHoard hoard)
        {
            m_hoard = hoard;
            // The first sweep starts from the spawn point. Until Init runs, LateUpdate does
            // nothing.
            m_last = hoard.Local(transform.position);
            m_age = 0f;
            // Zero makes the roll sound play on the first frame the boulder moves.
            m_rollAt = 0f;
            m_init = true;
        }

        private void LateUpdate()
        {
            // While paused, age does not advance and no sweep is done. m_last stays put, so the
            // next unpaused frame sweeps the whole gap.
            if (!m_init || m_hoard == null || SystemTime.Paused) return;
            try
            {
                m_age += Time.deltaTime;
                Vector2 now = m_hoard.Local(transform.position);

                float frac;
                Cover hit = m_hoard.FirstCover(m_last, now, out frac);

                // Ignis's body stops the boulder if the sweep reaches it before any cover.
                float entry = m_hoard.Boss.CapsuleEntry(m_last, now);
                // entry is a fraction along the segment, and a negative value means the body was
                // not reached. Ignis wins only when no cover was hit, or when his body is reached
                // before the cover.
                if (entry >= 0f && (hit == null || entry < frac))
                {
                    // For example, last (0,0), now (4,0) and entry 0.25 give a break at (1,0).
                    Break(m_last + (now - m_last) * entry, "Ignis");
                    return;
                }

                if (hit != null)
                {
                    // A negative frac is clamped so the break is never placed behind the last
                    // position.
                    Vector2 at = m_last + (now - m_last) * Mathf.Max(0f, frac);
                    if (hit.Kind == CoverKind.Mound && !hit.Mound.Smash())
                    {
                        // A mound that does not smash swallows the boulder.
                        IgnisNotes.Note("boulder swallowed by " + hit.Mound.Name + " (" + hit.Mound.State + ")");
                    }
                    Break(at, hit.Kind.ToString());
                    return;
                }

                // Advanced only on a clear frame, because a hit ends the boulder.
                m_last = now;
                if (m_age >= m_rollAt)
                {
                    // The roll sound repeats every 0.5 s of unpaused age.
                    m_rollAt = m_age + Tuning.BoulderRollGap;
                    IgnisCues.Play(IgnisCues.BoulderRoll, transform);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Ctx != null) Plugin.Ctx.Log.WarnOnce("boulder", e);
            }
        }

        private void Break(Vector2 local, string what)
        {
            // Cleared first so LateUpdate ignores this object from now on. A pooled reuse must
            // call Init again.
            m_init = false;   // One burst only.
            IgnisFx.OneShot(m_hoard.Room.transform, "IgnisBoulderBreak",
                            m_hoard.World(local), 0f, exPlane.Anchor.MidCenter, null);
            IgnisCues.Play(IgnisCues.BoulderStop, transform);
            IgnisNotes.Note("boulder stopped by " + what);
            // Despawned last, after the effect and the sound have used this transform.
            ExtentionsMethodsPool.Despawn(gameObject);
        }
    }
}
