using System;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>Holds Ignis's clip on a dormant trap until it is woken.</summary>
    internal sealed class IgnisDormantLook : MonoBehaviour
    {
        private BossKit.KitStation m_station;
        private exSpriteAnimClip m_clip;
        private bool m_held;
        private bool m_finished;

        /// <summary>True while the clip is held.</summary>
        public bool Held { get { return m_held; } }

        /// <summary>Hold a dormant station on one clip until it is woken.</summary>
        public static IgnisDormantLook Hold(BossKit.KitStation st, exSpriteAnimClip clip)
        {
            // Returns null when the station has no trap or nothing to hold, so callers must check
            // the result.
            if (st == null || clip == null || st.Trap == null) return null;
            IgnisDormantLook look = st.gameObject.AddComponent<IgnisDormantLook>();
            look.m_station = st;
            look.m_clip = clip;
            return look;
        }

        private void LateUpdate()
        {
            // Runs until the clip is held or the hold is given up. After that, this component does
            // nothing.
            if (m_held || m_finished) return;
            try
            {
                // A station that is woken, retired or lost before the machine starts is never
                // held.
                if (m_station == null || m_station.Trap == null || !m_station.Dormant || m_station.Retired)
                {
                    m_finished = true;
                    return;
                }
                AnimStateMachine sm = m_station.States;
                // Retried every frame until the machine reports a state.
                if (sm == null || sm.GetState() < 0) return;   // The machine has no state yet.

                // Remember which child objects the machine had turned on, so disabling it leaves them
                // as they were.
                var on = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, bool>>();
                // Snapshot taken before the machine is touched, because changing its state may
                // toggle these children.
                foreach (Transform c in transform)
                {
                    on.Add(new System.Collections.Generic.KeyValuePair<GameObject, bool>(
                        c.gameObject, c.gameObject.activeSelf));
                }

                // Stop the trap and park its machine on "Disabled".
                m_station.Trap.DisableAction();
                // Parked on "Disabled" before the machine is switched off, so it stays on that
                // state and cannot advance on its own.
                sm.SetStateIfFound("Disabled");
                sm.enabled = false;
                foreach (var e in on)
                {
                    if (e.Key != null && e.Key.activeSelf != e.Value) e.Key.SetActive(e.Value);
                }

                exSpriteAnimation an = GetComponent<exSpriteAnimation>();
                // The held clip is played only after the machine is off, so the machine does not
                // replace it.
                if (an != null) an.Play(m_clip);
                m_held = true;
                IgnisNotes.Note("dormant art held on " + name + " (" + m_clip.name + ")");
            }
            catch (Exception e)
            {
                // Any error ends the attempt for good, so it is not retried every frame.
                m_finished = true;
                if (Plugin.Ctx != null) Plugin.Ctx.Log.WarnOnce("dormant look " + name, e);
            }
        }

        /// <summary>Release the hold and put the machine back on "Inactive".</summary>
        public void Wake()
        {
            bool was = m_held;
            // Flags are cleared even if the clip was never held, so a Wake before the hold stops
            // LateUpdate from holding afterwards.
            m_held = false;
            m_finished = true;
            if (!was) return;
            try
            {
                AnimStateMachine sm = m_station != null ? m_station.States : null;
                if (sm != null)
                {
                    // The machine is switched back on before the state is set, so it runs from
                    // "Inactive".
                    sm.enabled = true;
                    sm.SetStateIfFound("Inactive");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Ctx != null) Plugin.Ctx.Log.WarnOnce("dormant wake " + name, e);
            }
        }
    }
}
