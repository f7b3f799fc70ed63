/*
 * Green water is run per side: a countdown runs while that side's deck band is Under, or Hard from
 * phase two on. When the countdown runs out, the tiles the head spares are recorded, foam plays on
 * the rest, and a pending clock starts. Once that clock reaches the telegraph window, the wave
 * strikes every tile not spared. It uses the deep template if the side was under when the foam
 * began. Step is called with each frame's dt; Reset clears the countdowns and pending strikes
 * only.
 */
using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// <summary>
    /// Green water over a side while the ship lists that way: foam shows first on the
    /// tiles the head does not spare, then the wave strikes them. Every two seconds
    /// while the side stays under (or, from phase two, in the hard band).
    /// </summary>
    internal sealed class GreenWater
    {
        private readonly HafgufaBoss m_boss;

        // per side: index 0 = starboard, 1 = port
        private readonly float[] m_timer = new float[2];
        /// <summary>
        /// A negative value means no strike is waiting; zero or more is the time since the foam
        /// began.
        /// </summary>
        private readonly float[] m_pending = new float[2] { -1f, -1f };
        /// <summary>
        /// Fixed when the foam starts, so the strike keeps that choice even if the band changes
        /// during the telegraph.
        /// </summary>
        private readonly bool[] m_deep = new bool[2];
        /// <summary>
        /// Filled when the foam starts and read again by the strike, so the foam and the wave leave
        /// the same tiles dry.
        /// </summary>
        private readonly bool[][] m_spare = new bool[2][] { new bool[Layout.WaveTiles], new bool[Layout.WaveTiles] };

        public GreenWater(HafgufaBoss boss)
        {
            m_boss = boss;
        }

        private static int Slot(int side)
        {
            // A positive side (starboard) maps to slot 0; zero or negative maps to port, slot 1.
            return side > 0 ? 0 : 1;
        }

        public void Reset()
        {
            m_timer[0] = m_timer[1] = 0f;
            m_pending[0] = m_pending[1] = -1f;
        }

        public void Step(float dt, bool allowed)
        {
            StepSide(1, dt, allowed);
            StepSide(-1, dt, allowed);
        }

        private void StepSide(int side, float dt, bool allowed)
        {
            int s = Slot(side);

            // While a strike is pending, the band check and countdown are skipped for that side.
            if (m_pending[s] >= 0f)
            {
                m_pending[s] += dt;
                if (m_pending[s] >= Tuning.GreenWaterTelegraph) // the foam-to-wave window
                {
                    m_pending[s] = -1f;
                    // If strikes are not allowed when the window ends, the pending strike is
                    // dropped, not delayed.
                    if (allowed)
                    {
                        Strike(side, m_deep[s]);
                    }
                }
                return;
            }

            Band band = m_boss.Deck.BandOf(side);
            bool under = band == Band.Under;
            bool hard = m_boss.Phase >= 2 && band == Band.Hard;
            if (!allowed || (!under && !hard))
            {
                // With the countdown at zero, the first foam comes on the next allowed step once
                // the side qualifies, since 0 - dt is at most 0.
                m_timer[s] = 0f;
                return;
            }

            m_timer[s] -= dt;
            if (m_timer[s] <= 0f)
            {
                m_timer[s] = Tuning.GreenWaterEvery;
                m_deep[s] = under;
                for (int i = 0; i < Layout.WaveTiles; i++)
                {
                    m_spare[s][i] = m_boss.HeadSparesTile(side, i);
                }
                m_pending[s] = 0f;
                m_boss.Overlays.PlayFoam(side, m_spare[s]);
            }
        }

        private void Strike(int side, bool deep)
        {
            int s = Slot(side);
            GameObject wave = deep ? Templates.Wave34Fx : Templates.Wave20Fx;
            for (int i = 0; i < Layout.WaveTiles; i++)
            {
                if (m_spare[s][i])
                {
                    continue;
                }
                // The centre of tile i: tile 0 is -67 + 0 + 8 = -59, and tile 5 is -67 + 80 + 8 =
                // 21.
                float y = Layout.WaveTileY0 + Layout.WaveTileStep * i + Layout.WaveTileStep * 0.5f;
                wave.SpawnOwned(m_boss.World(new Vector2(side * Layout.DeckEdge, y)),
                    side > 0 ? 0f : 180f, m_boss.DamageOwner); // flipped to face inboard
            }
            m_boss.Overlays.PlayWave(side, deep, m_spare[s]);
            Util.PlaySound(SoundSet.GreenWater, m_boss.transform);
            KitSelfTest.Note("green water " + (side > 0 ? "starboard" : "port") + (deep ? " 34" : " 20"));
        }
    }
}
