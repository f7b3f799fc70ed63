/*
 * Drives the gaze attack for its DrownedGod. Telegraph plans one or two discs, marks their paths
 * with decals and records when each sets off. Tick is then called with the current time: it moves
 * each launched disc through its phases and reports whether the hero's feet are inside any disc.
 * Points are local, and m_god converts them for the arena test and places the decals. Telegraph
 * first drops whatever was pending; ClearTelegraph removes only the path marks, while FadeAll
 * removes everything. DrownedTemplates.Env must be built before any decal is made.
 */
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace CthulhuBoss
{
    // The gaze: a disc sweeps from one edge of the floor to the aimed point, holds there while it
    // searches, then runs out to the other edge. A second disc may cross the first vertically.
    // The path is outlined on the floor until the disc sets off.
    internal sealed class Gaze
    {
        /// <summary>
        /// Units per unit of Tick's clock: a 50-unit run from the edge to the aimed point takes T1
        /// = 0.5.
        /// </summary>
        private const float SweepSpeed = 100f;
        private const float FindTime = 0.6f;
        private const float SecondLag = 0.5f;

        private readonly DrownedGod m_god;
        /// <summary>
        /// Discs planned or moving; a disc leaves the list when it passes B or on FadeAll.
        /// </summary>
        private readonly List<Disc> m_discs = new List<Disc>();

        public Gaze(DrownedGod god)
        {
            m_god = god;
        }

        private ClipLibrary Env
        {
            get { return DrownedTemplates.Env; }
        }

        public bool Any
        {
            get { return m_discs.Count > 0; }
        }

        public void Telegraph(Vector2 p, bool second, float launchAt)
        {
            // Earlier discs and their marks are dropped first, so only one gaze is pending at a
            // time.
            FadeAll();
            Disc across = Plan(p, false);
            Disc down = second ? Plan(p, true) : null;
            float acrossDelay = 0f;
            float downDelay = 0f;
            if (down != null)
            {
                // The second disc reaches the point a little after the first.
                downDelay = across.T1 + SecondLag - down.T1;
                // With across.T1 = 1.0 and down.T1 = 0.3, down waits 1.2 and reaches P at 1.5.
                // With across.T1 = 0.2 and down.T1 = 1.0, the delay is -0.3, so across waits 0.3
                // instead: it arrives at 0.5 and down at 1.0, still 0.5 apart.
                if (downDelay < 0f)
                {
                    acrossDelay = -downDelay;
                    downDelay = 0f;
                }
            }
            // Launch is an absolute time on the same clock as Tick's now.
            across.Launch = launchAt + acrossDelay;
            m_discs.Add(across);
            Outline(across);
            if (down != null)
            {
                down.Launch = launchAt + downDelay;
                m_discs.Add(down);
                Outline(down);
            }
        }

        private Disc Plan(Vector2 p, bool vertical)
        {
            Disc disc = new Disc { P = p };
            if (!vertical)
            {
                float left = Edge(p, new Vector2(-1f, 0f));
                float right = Edge(p, new Vector2(1f, 0f));
                Vector2 leftEnd = new Vector2(left, p.y);
                Vector2 rightEnd = new Vector2(right, p.y);
                // Starts from the side with the longer run to the point.
                bool fromLeft = p.x - left >= right - p.x;
                // With p.x = 10 between edges at -50 and 40, the left run is 60 and the right 30,
                // so the disc starts left; equal runs also start left.
                disc.A = fromLeft ? leftEnd : rightEnd;
                disc.B = fromLeft ? rightEnd : leftEnd;
            }
            else
            {
                // A vertical disc always runs from the top edge to the bottom one.
                float top = Edge(p, new Vector2(0f, 1f));
                float bottom = Edge(p, new Vector2(0f, -1f));
                disc.A = new Vector2(p.x, top);
                disc.B = new Vector2(p.x, bottom);
            }
            disc.T1 = Vector2.Distance(disc.A, disc.P) / SweepSpeed;
            disc.T2 = Vector2.Distance(disc.P, disc.B) / SweepSpeed;
            disc.Pos = disc.A;
            return disc;
        }

        // How far the floor runs from p along dir before a wall or the arena's edge, pulled back a
        // little; never behind p.
        private float Edge(Vector2 p, Vector2 dir)
        {
            // Probes go out in 2-unit steps for up to 140 steps (280 units); p itself is never
            // tested.
            Vector2 last = p;
            for (int step = 1; step <= 140; step++)
            {
                Vector2 probe = p + dir * (2f * step);
                if (Temple.Walled(probe) || !KitRoom.Inside(m_god.Arena, (Vector2)m_god.World(probe)))
                {
                    break;
                }
                last = probe;
            }
            // From p.x = 0, with probes free up to 20 to the right, this gives 16. When the very
            // first probe fails, the pull-back lands behind p, so p itself becomes the edge.
            Vector2 end = last - dir * 4f;
            if (Vector2.Dot(end - p, dir) < 0f)
            {
                end = p;
            }
            // Only the coordinate along dir is returned: y for a vertical dir, x otherwise.
            if (dir.x == 0f)
            {
                return end.y;
            }
            return end.x;
        }

        private void Outline(Disc disc)
        {
            // An outline mark goes at A, then path marks every 6 units toward B but short of it; a
            // 20-unit path gets marks at 6, 12 and 18.
            disc.Tel.Add(Decals.Make(m_god, Env, "DrownedGazeOutline", disc.A, exPlane.Anchor.MidCenter, 6.5f, null));
            float length = Vector2.Distance(disc.A, disc.B);
            // A zero-length path gets only the outline mark.
            Vector2 dir = length > 0.01f ? (disc.B - disc.A) / length : Vector2.zero;
            for (float along = 6f; along < length; along += 6f)
            {
                disc.Tel.Add(Decals.Make(m_god, Env, "DrownedGazePath", disc.A + dir * along,
                                         exPlane.Anchor.MidCenter, 6.6f, null));
            }
        }

        /// <summary>
        /// Removes the path marks but keeps the discs, so they still launch on time.
        /// </summary>
        public void ClearTelegraph()
        {
            foreach (Disc disc in m_discs)
            {
                KillTel(disc);
            }
        }

        private static void KillTel(Disc disc)
        {
            foreach (exSprite spr in disc.Tel)
            {
                Decals.Kill(spr);
            }
            disc.Tel.Clear();
        }

        public void FadeAll()
        {
            foreach (Disc disc in m_discs)
            {
                Decals.Kill(disc.Spr);
                KillTel(disc);
            }
            m_discs.Clear();
        }

        // Moves every launched disc; true when the hero's feet are inside one of them.
        public bool Tick(float now, Vector2 heroFeet)
        {
            bool hit = false;
            // Runs backwards so RemoveAt leaves the entries not yet visited in place.
            for (int i = m_discs.Count - 1; i >= 0; i--)
            {
                Disc disc = m_discs[i];
                float t = now - disc.Launch;
                // A disc not yet launched keeps its telegraph and is not tested against the hero.
                if (t < 0f)
                {
                    continue;
                }
                // On its first launched tick, a disc loses its path marks and gets its sprite.
                if (disc.Tel.Count > 0)
                {
                    KillTel(disc);
                }
                if (disc.Spr == null)
                {
                    disc.Spr = Decals.Make(m_god, Env, "DrownedGazeDisc", disc.A, exPlane.Anchor.MidCenter, 6.5f, null);
                    Decals.Play(disc.Spr, Env["DrownedGazeDisc"]);
                }
                Vector2 pos;
                bool finding = false;
                // There are three phases: A to P over T1, a FindTime hold at P, then P to B over
                // T2. With T1 = 0.5 and T2 = 0.3, the disc is removed from 1.4 after launch. The >
                // 0 checks only guard the division.
                if (t < disc.T1)
                {
                    pos = Vector2.Lerp(disc.A, disc.P, disc.T1 > 0f ? t / disc.T1 : 1f);
                }
                else if (t < disc.T1 + FindTime)
                {
                    pos = disc.P;
                    finding = true;
                }
                else if (t < disc.T1 + FindTime + disc.T2)
                {
                    pos = Vector2.Lerp(disc.P, disc.B, disc.T2 > 0f ? (t - disc.T1 - FindTime) / disc.T2 : 1f);
                }
                else
                {
                    Decals.Kill(disc.Spr);
                    KillTel(disc);
                    m_discs.RemoveAt(i);
                    continue;
                }
                // The clip changes only when the phase flips, not on every tick.
                if (finding != disc.Finding)
                {
                    disc.Finding = finding;
                    Decals.Play(disc.Spr, Env[finding ? "DrownedGazeFind" : "DrownedGazeDisc"]);
                }
                disc.Pos = pos;
                Decals.SetLocal(m_god, disc.Spr, pos);
                // An ellipse 60 wide and 36 high around the disc.
                float dx = (heroFeet.x - pos.x) / 30f;
                float dy = (heroFeet.y - pos.y) / 18f;
                // Feet 20 right and 10 up give 0.44 + 0.31 = 0.75, which is a hit.
                if (dx * dx + dy * dy <= 1f)
                {
                    hit = true;
                }
            }
            // True if any disc hit; every launched disc still moves on this tick.
            return hit;
        }

        /// <summary>
        /// One planned sweep: A is the start edge, P the aimed point and B the far edge. T1 and T2
        /// count from Launch. It also holds its sprite and telegraph decals.
        /// </summary>
        private sealed class Disc
        {
            public Vector2 A;
            public Vector2 P;
            public Vector2 B;
            public float Launch;
            public float T1;
            public float T2;
            public exSprite Spr;
            public bool Finding;
            public Vector2 Pos;
            public readonly List<exSprite> Tel = new List<exSprite>();
        }
    }
}
