using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// <summary>
    /// An arm reaching flat across the deck at the hero's height. A dotted line first
    /// shows where the limb will run, then the segments lay out from the rail.
    /// It is dodged by jumping or crouching. The ship's list sets the side and how far the arm reaches.
    /// </summary>
    internal sealed class LashAttack
    {
        private readonly HafgufaBoss m_boss;
        private readonly ArmVisual m_arm;
        private readonly List<GameObject> m_dots = new List<GameObject>();
        private float m_next;

        private float m_t;
        private bool m_active;
        private int m_side;
        private float m_y;
        private float m_reach;
        private float m_telegraph;
        private int m_laid;
        private bool m_sound;

        public bool Active { get { return m_active; } }

        public LashAttack(HafgufaBoss boss, Room room)
        {
            m_boss = boss;
            m_arm = new ArmVisual(boss, room, "HafgufaLashArm");
        }

        public void Apply()
        {
            m_arm.Apply();
        }

        /// <summary>Soon: in a second and a half; otherwise a random wait for the phase.</summary>
        public void Schedule(int phase, bool soon)
        {
            int p = Mathf.Clamp(phase, 1, 3);
            m_next = soon ? 1.5f : Random.Range(Tuning.LashEveryMin[p], Tuning.LashEveryMax[p]);
        }

        public void Cancel()
        {
            m_active = false;
            // Cancelling also drops the warning dots, which Begin would otherwise leave on the
            // deck.
            ClearDots();
            m_arm.Show(ArmPhase.Free);
        }

        /// <summary>How far an arm reaches, from the ship's list toward that side.</summary>
        public static float Reach(float listL, int side)
        {
            // The list is signed per side, so multiplying by side makes "toward this side"
            // positive for either rail; the clamp keeps lists past one from overreaching.
            float f = Mathf.Clamp(listL * side, -1f, 1f);
            // Reach runs from 10 to 100: a list fully away from the side gives 55 - 45 = 10, level
            // gives 55, fully toward it gives 100.
            return Tuning.LashReachLevel + Tuning.LashReachPerList * f;
        }

        public void Step(float dt, bool allowed)
        {
            m_arm.Tick(dt);

            if (!m_active)
            {
                // While not allowed the countdown is frozen, not reset, so the lash fires soon
                // after it is allowed again.
                if (!allowed)
                {
                    return;
                }
                m_next -= dt;
                if (m_next <= 0f)
                {
                    Begin();
                }
                return;
            }

            m_t += dt;

            // the sound, just before the snap
            if (!m_sound && m_t >= m_telegraph - Tuning.LashSoundLead)
            {
                m_sound = true;
                Util.PlaySound(SoundSet.Lash, m_boss.transform);
            }

            if (m_t < m_telegraph)
            {
                return; // held still while the line shows
            }
            // The dots are cleared only on the first frame after the warning, before any segment
            // exists, so they never show alongside the limb.
            if (m_laid == 0)
            {
                ClearDots();
            }

            // the segments follow the revealing front, 14 apart
            float front = (m_t - m_telegraph) * Tuning.LashLaySpeed;
            // Segment centres sit at 7, 21, 35 and so on in from the edge; a segment is laid only
            // once the front has passed it and it lies within reach, so a reach under 7 lays none.
            while (7f + Tuning.LashSegmentSpacing * m_laid <= m_reach && 7f + Tuning.LashSegmentSpacing * m_laid <= front)
            {
                Vector2 segment = new Vector2(m_side * (Layout.DeckEdge - (7f + Tuning.LashSegmentSpacing * m_laid)), m_y);
                Templates.LashSegFx.SpawnOwned(m_boss.World(segment), 0f, m_boss.DamageOwner);
                m_laid++;
            }

            // The arm holds a quarter second after the front reaches full length; with reach 100
            // and a warning of 1, it ends at about 1.58.
            float held = m_telegraph + m_reach / Tuning.LashLaySpeed + 0.25f;
            if (m_t >= held)
            {
                m_active = false;
                m_arm.Show(ArmPhase.Whip);
                Schedule(m_boss.Phase, false);
            }
        }

        private void Begin()
        {
            int phase = Mathf.Clamp(m_boss.Phase, 1, 3);
            m_side = m_boss.HeroSide;
            // at the hero's height
            m_y = Mathf.Clamp(m_boss.HeroLocal.y, -61f, Layout.DeckShoulder - 4f);
            m_reach = Reach(m_boss.Deck.L, m_side);

            // shorter if something blocks the way
            Vector2 from = new Vector2(m_side * 87f, m_y);
            Vector2 to = new Vector2(m_side * (87f - m_reach), m_y);
            RaycastHit hit;
            if (Physics.Linecast(m_boss.World(from), m_boss.World(to), out hit,
                512, QueryTriggerInteraction.Ignore))
            {
                // The hit distance plus one lets the arm run one unit into the blocker; Max keeps
                // the reach from going negative.
                m_reach = Mathf.Max(0f, hit.distance + 1f);
            }

            m_telegraph = Tuning.LashTelegraph[phase];
            m_t = 0f;
            m_laid = 0;
            m_sound = false;
            m_active = true;

            // the arm's root rises out of the sea beside the rail
            m_arm.PlaceRoot(new Vector2(m_side * 96f, m_y), m_side);
            m_arm.ShowRootRise();

            // the warning: where the arm will run
            const float dotStep = Tuning.LashDotSpacing;
            // Dots every 9 units from 4 in from the edge up to the reach; a reach under 4 shows no
            // warning.
            for (float x = 4f; x <= m_reach; x += dotStep)
            {
                GameObject d = KitFx.SpawnFx(Templates.LashDot, m_boss.World(
                    new Vector2(m_side * (Layout.DeckEdge - x), m_y)));
                if (d != null)
                {
                    m_dots.Add(d);
                }
            }
            KitSelfTest.Note("lash from " + (m_side > 0 ? "starboard" : "port")
                + " reach " + Mathf.RoundToInt(m_reach));
        }

        private void ClearDots()
        {
            foreach (GameObject d in m_dots)
            {
                if (d != null)
                {
                    ExtentionsMethodsPool.Despawn(d);
                }
            }
            m_dots.Clear();
        }
    }
}
