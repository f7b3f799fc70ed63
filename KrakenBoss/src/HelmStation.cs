using System;
using UnityEngine;
using BossKit;

namespace KrakenBoss
{
    // ---------------------------------------------------------------
    // The helm station. A press picks the side to turn to, the
    // hard-over animation event turns the ship, and a lock suspends
    // the station and shows the lash over it.
    // ---------------------------------------------------------------

    internal sealed class HelmStation
    {
        /// <summary>
        /// Subscribed to Fired in the constructor; OnFired starts the wind-up and OnHardOver
        /// completes it.
        /// </summary>
        public readonly KitStation St;

        private readonly HafgufaBoss m_boss;
        private readonly exSprite m_lash;
        /// <summary>
        /// True from the press until the hard-over event, a state change out of Action, a lock or
        /// the boss's death; each of these clears it.
        /// </summary>
        private bool m_windup;
        private int m_side;        // +1 starboard, -1 port, set when the windup begins
        /// <summary>
        /// Lash visibility wanted on the next Apply; kept apart so Apply can be called again
        /// without recomputing it.
        /// </summary>
        private bool m_lashWant;

        public HelmStation(HafgufaBoss boss, KitStation st, Room room)
        {
            m_boss = boss;
            St     = st;
            St.Fired += OnFired;

            // The action animation sends KrakenHardOver; StationEvents
            // relays it here.
            var ev = st.GetComponent<StationEvents>();
            // A station without StationEvents never receives the hard-over event, so its wind-up
            // only ends through Tick and its cooldown is refunded.
            if (ev != null)
                ev.HardOver = OnHardOver;

            var strip = EnvLayout.HafgufaHelmLash;
            var p = boss.World(Layout.Helm);
            m_lash = KitArt.CreateSprite(room.transform, Templates.EnvSheet, strip.Name,
                0, p, strip.Anchor, true, -2f);
            m_lash.offset = strip.Offset;
            m_lash.name = "HafgufaHelmLash";
            KitArt.Animate(m_lash, null, Templates.Env[strip.Name], true);

            // Starts hidden; Tick shows it while the helm is locked.
            Fx.Show(m_lash, false);
        }

        private void OnFired(KitStation st)
        {
            // The side is taken on the press, from the station's aim.
            m_side  = Mathf.Abs(Mathf.DeltaAngle(st.AimDegrees, 0f)) < 90f ? 1 : -1;
            m_windup = true;
            ShowSide();
            KitSelfTest.Note("helm turned " + (m_side > 0 ? "starboard" : "port"));
        }

        // A port turn plays the mirrored action clip, continuing from the
        // current clip's time rather than restarting it.
        private void ShowSide()
        {
            // Starboard keeps the station's own clip; only a port wind-up swaps clips.
            if (!m_windup || m_side > 0)
                return;
            var anim = St.GetComponent<exSpriteAnimation>();
            var port = Templates.Env["HafgufaHelm_actionPort"];
            if (anim == null) return;
            var cur = anim.GetCurrentAnimation();
            // Already on the port clip, so a second call every Tick does not restart it.
            if (cur != null && cur.name == port.name) return;
            // The current clip's time is clamped to the port clip's length so a longer clip cannot
            // start it past its end.
            float t = cur != null ? Mathf.Clamp(cur.time, 0f, port.length) : 0f;
            // The port clip is added on first use and reused after that.
            if (anim.GetAnimation(port.name) == null)
                anim.AddAnimation(port);
            anim.Play(port.name, t);
        }

        // Sent by the animation. A refused turn gives the cooldown back.
        private void OnHardOver()
        {
            // A hard-over event with no wind-up in progress, such as one arriving after a refund,
            // is ignored so the ship never turns twice for one press.
            if (!m_windup)
                return;
            m_windup = false;

            // The station may have been suspended, retired or the fight ended between the press
            // and the event; the turn is dropped and the cooldown returned.
            if (St.Suspended || St.Retired || !m_boss.Fighting)
            {
                St.RefundCooldown();
                KitSelfTest.Note("hard over refused");
                return;
            }
            m_boss.HardOver(m_side);
        }

        public void SetPhase(int phase)
        {
            // Phase is clamped to 1..3 so HelmCooldown is indexed 1 to 3 and any phase outside
            // that range uses the nearest entry.
            Fx.SetLiveCooldown(St.Trap, Tuning.HelmCooldown[Mathf.Clamp(phase, 1, 3)]);
        }

        public void Tick(bool locked)
        {
            if (m_boss.Killed)
            {
                m_windup = false;
                m_lashWant = false;
                Apply();
                return;
            }

            // The wind-up ends when the state machine has left Action
            // without the hard-over event; the cooldown is refunded then.
            if (m_windup)
            {
                var st = St.States;
                // Leaving Action without the event means the clip was interrupted; without this
                // the wind-up would stay set and a later event could turn the ship.
                if (st == null || st.GetStateName() != "Action")
                {
                    m_windup = false;
                    St.RefundCooldown();
                }
            }
            ShowSide();

            // Checked before St.Locked is updated below, so it only catches the frame where the
            // lock first arrives during a wind-up.
            if (locked && !St.Locked && m_windup)
            {
                m_windup = false;
                St.RefundCooldown();
                KitSelfTest.Note("hard over refused (lock in windup)");
            }

            // Only a change of state is pushed, so the suspend call and its note happen once per
            // lock or unlock.
            if (locked != St.Locked)
            {
                St.SetSuspended(locked);
                KitSelfTest.Note(locked ? "helm locked" : "helm unlocked");
            }

            // A retired station never shows the lash even while locked.
            m_lashWant = St.Locked && !St.Retired;
            Apply();
        }

        public void Apply()
        {
            Fx.Show(m_lash, m_lashWant);
        }
    }
}
