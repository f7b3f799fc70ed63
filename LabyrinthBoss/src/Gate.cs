/*
 * Runs one maze gate's life. Maze.Build calls Create for each gate spec, which builds the sprite
 * with its clips, a box blocker left inactive while the gate is open, and the gate's world
 * rectangle. Toggle either opens at once or starts CloseWhenClear, which polls Occupied against
 * that rectangle before and after the closing wait. SetClosed is the one place the open/closed
 * state flips: it switches the blocker, reports Index to the maze so path searches treat the
 * gate's cells as blocked, and clears the reopen timer that Update later checks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LabyrinthBoss
{
    // Interactive gates. Pull one and it closes once nobody stands in it; it opens again on its own ~6 s later.
    // While closed, a blocker collider stops bodies and the maze treats the gate's cells as unwalkable.
    internal class Gate : MonoBehaviour
    {
        /// <summary>
        /// Bits 15 and 16 set; Occupied counts only non-trigger colliders on these two layers.
        /// </summary>
        private const int FighterLayers = (1 << 15) | (1 << 16);

        /// <summary>
        /// Position in Maze.Gates() order; SetClosed passes it to Maze.SetGateClosed, so it must
        /// match that list's index for the maze to block the right cells.
        /// </summary>
        public int Index;
        public Rect WorldRect;

        private Maze m_maze;
        private GameObject m_blocker;
        private exSpriteAnimation m_anim;
        private bool m_horizontal, m_busy, m_dropping;
        /// <summary>
        /// Time.time at which Update reopens the gate; -1 means no reopen is pending.
        /// </summary>
        private float m_reopenAt = -1f;

        public bool Closed { get; private set; }

        public static Gate Create(Maze maze, Room room, int index, Maze.GateSpec spec, bool hidden)
        {
            var min = maze.CellMin(spec.Cx, spec.Cy);
            // Span in world units: a horizontal gate of Length 3 is 24 by 8, a vertical one 8 by
            // 24.
            var size = spec.Horizontal ? new Vector2(spec.Length * Maze.Cell, Maze.Cell) : new Vector2(Maze.Cell, spec.Length * Maze.Cell);
            // The sprite sits at the bottom centre of the span, matching the bottom-centre anchor
            // MakeSprite sets; for the 24-wide example that is min + (12, 0).
            var pos = maze.World(room, min + new Vector2(size.x * 0.5f, 0f));
            var frames = spec.Horizontal ? "gate_h" : "gate_v";
            var sheet = Templates.EnvSheet;
            var go = Maze.MakeSprite(room, "LabyGate" + index, pos, sheet.Atlas, sheet.Frames(frames)[0], Vector2.zero, hidden);
            var anim = go.AddComponent<exSpriteAnimation>();
            anim.animations = new List<exSpriteAnimClip>();
            foreach (var clip in new[] { spec.Horizontal ? "GateHClose" : "GateVClose", spec.Horizontal ? "GateHOpen" : "GateVOpen" })
                anim.AddAnimation(Templates.Clips[clip]);

            // The blocker is a separate object parented to the room, not to the gate; it starts
            // inactive because a new gate is open.
            var blocker = new GameObject("LabyGateBlocker" + index);
            blocker.layer = 9;
            blocker.transform.SetParent(room.transform, false);
            blocker.transform.position = maze.World(room, min + size * 0.5f);
            blocker.AddComponent<BoxCollider>().size = new Vector3(size.x, size.y, 50f);
            blocker.SetActive(false);

            var gate = go.AddComponent<Gate>();
            gate.Index = index;
            gate.m_maze = maze;
            gate.m_blocker = blocker;
            gate.m_anim = anim;
            gate.m_horizontal = spec.Horizontal;
            var corner = maze.World(room, min);
            gate.WorldRect = new Rect(corner.x, corner.y, size.x, size.y);
            return gate;
        }

        public void Toggle()
        {
            // Pulls are ignored while CloseWhenClear runs.
            if (m_busy) return;
            // Opening is immediate and never waits for the gate's cells to clear.
            if (Closed) Open(); else StartCoroutine(CloseWhenClear());
        }

        public void ForceOpen()
        {
            // Read before the flags are cleared: only an interrupted closing animation needs the
            // open clip replayed, and since SetClosed never ran, no sound or state change is
            // needed.
            bool stopped = m_dropping;
            StopAllCoroutines(); m_busy = false; m_dropping = false;
            if (Closed) Open();
            else if (stopped) m_anim.Play(m_horizontal ? "LabyGateHOpen" : "LabyGateVOpen");
        }

        // Waits up to a second for the gate's cells to clear; a gate still occupied gives up with a scrape. The
        // closing animation runs a quarter second, and a body that steps in meanwhile opens the gate again.
        private IEnumerator CloseWhenClear()
        {
            m_busy = true;
            var waited = 0f;
            // waited sums frame times, so the wait lasts about one second whatever the frame rate.
            while (Occupied() && waited < 1f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            if (Occupied())
            {
                Util.PlaySound(Templates.SndSlide, transform);
                m_busy = false;
                yield break;
            }
            m_anim.Play(m_horizontal ? "LabyGateHClose" : "LabyGateVClose");
            Util.PlaySound(Templates.SndGateClose, transform);
            m_dropping = true;
            yield return new WaitForSeconds(0.25f);
            m_dropping = false;
            if (Occupied())
            {
                m_anim.Play(m_horizontal ? "LabyGateHOpen" : "LabyGateVOpen");
                m_busy = false;
                yield break;
            }
            SetClosed(true);
            // Set after SetClosed, which resets the timer to -1; in the other order the gate would
            // never reopen on its own.
            m_reopenAt = Time.time + Tuning.GateClosedTime;
            m_busy = false;
        }

        private void Open()
        {
            m_anim.Play(m_horizontal ? "LabyGateHOpen" : "LabyGateVOpen");
            Util.PlaySound(Templates.SndGateOpen, transform);
            SetClosed(false);
        }

        private void SetClosed(bool closed)
        {
            // Collider, maze flags and the pathfinder-dirty call change together so bodies and
            // path searches agree. Clearing m_reopenAt means an early Open cancels the pending
            // timer.
            Closed = closed;
            m_blocker.SetActive(closed);
            m_maze.SetGateClosed(Index, closed);
            Patches.MarkPathfinderDirty();
            m_reopenAt = -1f;
        }

        private bool Occupied()
        {
            var s = WorldRect;
            var center = new Vector3(s.center.x, s.center.y, 0f);
            // The box is the gate rectangle grown by 1 unit on every side with a half-depth of 30
            // in z, so a body just touching the gate's edge also counts.
            var half = new Vector3(s.width * 0.5f + 1f, s.height * 0.5f + 1f, 30f);
            return Physics.OverlapBox(center, half, Quaternion.identity, FighterLayers, QueryTriggerInteraction.Ignore).Length != 0;
        }

        private void Update()
        {
            // The > 0 test skips the -1 "no timer" value.
            if (Closed && m_reopenAt > 0f && Time.time >= m_reopenAt) Open();
        }

        private void OnDestroy()
        {
            // The blocker is not a child of the gate, so without this it would stay in the room.
            if (m_blocker != null) Destroy(m_blocker);
        }
    }
}
