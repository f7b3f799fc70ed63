/*
 * Keeps a grid of cells where the dragon's capsule fits, plans paths across it with A*, and turns
 * the plan into a steering direction. Sync rebuilds the grid through Build and fills the box list
 * that Plan and LineFree test against; until it runs that list is empty. It also resets the plan
 * clock so the next Steer replans. Steer calls Plan, which tries a straight line first, falls back
 * to the grid search, and string-pulls the cell path into waypoints that Steer then consumes one
 * by one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonBoss
{
    // The ground the dragon can stand so its capsule fits between the solid things,
    // built from the hoard's own colliders (IgnisHoard.SolidBoxes) and the arena
    // outline (Geo), on a 4-unit grid of 71*32 cells.
    //
    // Rebuilt when the hoard's settled set changes (Sync reads its version), and when
    // an uninhabited living mimic moves to another cell.
    internal sealed class IgnisPath
    {
        /// <summary>
        /// Cell (i, j) has its centre at X0 + i*GridStep, Y0 + j*GridStep; the grid is stored row
        /// by row under index j*NX + i.
        /// </summary>
        public const float X0 = -140f, Y0 = -68f;         // first cell centre
        public const int NX = 71, NY = 32;

        /// <summary>
        /// One flag per cell, true when CapsuleFree held at that cell's centre when it was last
        /// computed.
        /// </summary>
        readonly bool[] m_free = new bool[NX * NY];
        readonly List<Rect> m_boxes = new List<Rect>();
        /// <summary>
        /// Hoard version the grid was last built for, compared in Sync against the hoard's current
        /// version.
        /// </summary>
        int m_builtFor = int.MinValue;
        /// <summary>
        /// Sum of the rounded cell positions of living, uninhabited mimics at the last build. A
        /// mimic moving within its rounded cell leaves the sum unchanged, so no rebuild follows.
        /// </summary>
        Vector2 m_mimicSig;
        bool m_built;
        /// <summary>
        /// Boxes of the previous build, diffed against the new list to find the areas that need
        /// recomputing.
        /// </summary>
        readonly List<Rect> m_prev = new List<Rect>();
        /// <summary>
        /// Waypoints of the current plan; m_next indexes the one being steered to, and m_planAt
        /// holds the time of the last plan, where -100 makes the next Steer replan at once.
        /// </summary>
        readonly List<Vector2> m_path = new List<Vector2>();
        int m_next;
        Vector2 m_goal;
        float m_planAt = -100f;

        public List<Rect> Boxes { get { return m_boxes; } }

        public static Vector2 CellPos(int i, int j) { return new Vector2(X0 + i * Tuning.GridStep, Y0 + j * Tuning.GridStep); }

        public bool FreeCell(int i, int j)
        {
            return i >= 0 && j >= 0 && i < NX && j < NY && m_free[j * NX + i];
        }

        public void Sync(IgnisHoard hoard)
        {
            Vector2 mimicSig = Vector2.zero;
            foreach (var m in hoard.Mimics)
                if (m != null && m.Alive && !m.Inhabited)
                {
                    Vector2 p = hoard.Local(m.transform.position);
                    mimicSig += new Vector2(Mathf.Round(p.x / Tuning.GridStep), Mathf.Round(p.y / Tuning.GridStep) * 1000f);
                }
            // Rebuild only when the hoard's version or the mimic signature has changed.
            if (hoard.Version == m_builtFor && mimicSig == m_mimicSig) return;
            m_builtFor = hoard.Version; m_mimicSig = mimicSig;
            hoard.SolidBoxes(m_boxes);
            Build(m_boxes);
            // Forces the next Steer to replan against the new grid.
            m_planAt = -100f;
        }

        // First build does everything; later builds redo only the cells around a box
        // that appeared or went away, within a margin wider than the capsule.
        public void Build(List<Rect> boxes)
        {
            if (!m_built)
            {
                for (int j = 0; j < NY; j++)
                    for (int i = 0; i < NX; i++)
                        m_free[j * NX + i] = Geo.CapsuleFree(CellPos(i, j), boxes);
                m_built = true;
            }
            else
            {
                var changed = new List<Rect>();
                // Rects are matched by value, so a box that moved shows up twice, once as removed
                // and once as added, and both areas are redone.
                foreach (var r in m_prev) if (!boxes.Contains(r)) changed.Add(r);
                foreach (var r in boxes) if (!m_prev.Contains(r)) changed.Add(r);
                // Margins in world units around each changed box: 19 horizontally and 18
                // vertically.
                float cx = 19f;
                float cy = 11f + Mathf.Abs(7f);
                foreach (var r in changed)
                {
                    // The margins become a cell range clamped to 0..NX-1 and 0..NY-1. With a
                    // 4-unit step, a box spanning x 0..8 gives floor((0-19+140)/4)=30 to
                    // ceil((8+19+140)/4)=42, so columns 30..42 are redone.
                    int i0 = Mathf.Max(0, Mathf.FloorToInt((r.xMin - cx - X0) / Tuning.GridStep));
                    int i1 = Mathf.Min(70, Mathf.CeilToInt((r.xMax + cx - X0) / Tuning.GridStep));
                    int j0 = Mathf.Max(0, Mathf.FloorToInt((r.yMin - cy - Y0) / Tuning.GridStep));
                    int j1 = Mathf.Min(31, Mathf.CeilToInt((r.yMax + cy - Y0) / Tuning.GridStep));
                    for (int j = j0; j <= j1; j++)
                        for (int i = i0; i <= i1; i++)
                            m_free[j * NX + i] = Geo.CapsuleFree(CellPos(i, j), boxes);
                }
            }
            // Kept for the next call's diff.
            m_prev.Clear(); m_prev.AddRange(boxes);
        }

        /// <summary>
        /// Rounds to the nearest cell centre; points off the grid clamp to its border cells.
        /// </summary>
        static void Nearest(Vector2 p, out int i, out int j)
        {
            i = Mathf.Clamp(Mathf.RoundToInt((p.x - X0) / Tuning.GridStep), 0, NX - 1);
            j = Mathf.Clamp(Mathf.RoundToInt((p.y - Y0) / Tuning.GridStep), 0, NY - 1);
        }

        /// <summary>
        /// Searches square rings of growing radius around p's nearest cell and returns the free
        /// cell closest to p on the first ring that has any, with earlier-scanned cells winning
        /// ties. On failure fi and fj are left at p's nearest cell.
        /// </summary>
        public bool NearestFree(Vector2 p, int maxRing, out int fi, out int fj)
        {
            int pi, pj; Nearest(p, out pi, out pj); fi = pi; fj = pj;
            if (FreeCell(pi, pj)) return true;
            for (int ring = 1; ring <= maxRing; ring++)
            {
                float best = float.MaxValue; bool found = false;
                for (int i = pi - ring; i <= pi + ring; i++)
                    for (int j = pj - ring; j <= pj + ring; j++)
                    {
                        // Keeps only the border of the square, so ring 1 has 8 cells and ring 2
                        // has 16.
                        if (Mathf.Max(Mathf.Abs(i - pi), Mathf.Abs(j - pj)) != ring) continue;
                        if (!FreeCell(i, j)) continue;
                        float d = (CellPos(i, j) - p).sqrMagnitude;
                        if (d < best) { best = d; fi = i; fj = j; found = true; }
                    }
                if (found) return true;
            }
            return false;
        }

        public bool LineFree(Vector2 a, Vector2 b)
        {
            // Samples the capsule along ab no more than 2 units apart, both ends included: a
            // 10-unit line gives 5 steps and 6 samples. A zero-length line tests a twice. It tests
            // m_boxes, so the result reflects the last Sync.
            float len = (b - a).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 2f));
            for (int s = 0; s <= steps; s++)
                if (!Geo.CapsuleFree(Vector2.Lerp(a, b, s / (float)steps), m_boxes)) return false;
            return true;
        }

        // A* with a deterministic binary heap (ties broken by push order) and early exit
        // at the goal. Returns false when no free cell lies near the start.
        static readonly int[] DI = { 1, -1, 0, 0, 1, 1, -1, -1 };
        /// <summary>
        /// Offsets paired with DI: the first four are orthogonal and the last four diagonal, and
        /// Plan relies on that order when it checks d &gt;= 4.
        /// </summary>
        static readonly int[] DJ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// F orders the heap; Seq is the push counter that settles equal-F ties.
        /// </summary>
        private struct Entry { public float F; public int Seq; public int Node; }
        /// <summary>
        /// Per-cell search state: cost so far, the cell it was reached from (-1 for none), and
        /// whether it has been expanded.
        /// </summary>
        private struct Node { public float G; public int Parent; public bool Closed; }

        readonly List<Entry> m_heap = new List<Entry>();
        readonly Node[] m_nodes = new Node[NX * NY];
        int m_seq;

        /// <summary>
        /// Lower F comes first; equal F goes to the earlier push, which keeps results repeatable.
        /// </summary>
        static bool Less(Entry a, Entry b) { return a.F < b.F || (a.F == b.F && a.Seq < b.Seq); }
        /// <summary>
        /// Appends, then sifts up while the entry beats its parent at (i-1)/2.
        /// </summary>
        void Push(float f, int node)
        {
            m_heap.Add(new Entry { F = f, Seq = m_seq++, Node = node });
            for (int i = m_heap.Count - 1; i > 0;)
            {
                int p = (i - 1) / 2;
                if (!Less(m_heap[i], m_heap[p])) break;
                var t = m_heap[i]; m_heap[i] = m_heap[p]; m_heap[p] = t; i = p;
            }
        }
        /// <summary>
        /// Takes the root, moves the last entry into its place and sifts it down toward the smaller
        /// child. The heap must not be empty; with one entry the list simply empties.
        /// </summary>
        Entry Pop()
        {
            Entry top = m_heap[0];
            int last = m_heap.Count - 1;
            m_heap[0] = m_heap[last]; m_heap.RemoveAt(last);
            for (int i = 0; ;)
            {
                int l = 2 * i + 1, r = l + 1, s = i;
                if (l < m_heap.Count && Less(m_heap[l], m_heap[s])) s = l;
                if (r < m_heap.Count && Less(m_heap[r], m_heap[s])) s = r;
                if (s == i) break;
                var t = m_heap[i]; m_heap[i] = m_heap[s]; m_heap[s] = t; i = s;
            }
            return top;
        }

        public bool Plan(Vector2 start, Vector2 goal)
        {
            // Starts a new plan: old waypoints are dropped and steering restarts at the first.
            m_path.Clear(); m_next = 0; m_goal = goal;
            bool startFree = Geo.CapsuleFree(start, m_boxes);
            // When start and goal both fit and the capsule clears the straight line between them,
            // the plan is the goal alone.
            if (startFree && Geo.CapsuleFree(goal, m_boxes) && LineFree(start, goal))
            { m_path.Add(goal); return true; }
            int si, sj, gi, gj;
            // A start with no free cell within 12 rings means no plan. A goal without one falls
            // back to the start cell, which ends the search at once with a one-cell path.
            if (!NearestFree(start, 12, out si, out sj)) return false;
            if (!NearestFree(goal, 12, out gi, out gj)) { gi = si; gj = sj; }
            // Resets every node; G at float.MaxValue marks a cell as unreached.
            for (int k = 0; k < m_nodes.Length; k++) m_nodes[k] = new Node { G = float.MaxValue, Parent = -1 };
            int s = sj * NX + si, t = gj * NX + gi;
            m_nodes[s].G = 0f; m_heap.Clear(); m_seq = 0;
            Push(H(si, sj, gi, gj), s);
            // best tracks the expanded cell with the smallest heuristic, so an unreachable goal
            // still yields a path to the closest reachable cell.
            int best = s; float bestH = H(si, sj, gi, gj);
            while (m_heap.Count > 0)
            {
                int u = Pop().Node;
                // Stale heap entries for a cell already expanded are skipped instead of removed.
                if (m_nodes[u].Closed) continue;
                m_nodes[u].Closed = true;
                int ui = u % NX, uj = u / NX;
                float hu = H(ui, uj, gi, gj);
                if (hu < bestH) { bestH = hu; best = u; }
                if (u == t) { best = t; break; }
                for (int d = 0; d < 8; d++)
                {
                    int vi = ui + DI[d], vj = uj + DJ[d];
                    if (!FreeCell(vi, vj)) continue;
                    // A diagonal step needs both orthogonal neighbours free, so the path never
                    // cuts a blocked corner.
                    if (d >= 4 && !(FreeCell(ui + DI[d], uj) && FreeCell(ui, uj + DJ[d]))) continue;
                    int v = vj * NX + vi;
                    if (m_nodes[v].Closed) continue;
                    float g = m_nodes[u].G + (d >= 4 ? 1.41421356f : 1f);
                    // Only a gain beyond 1e-5 updates a cell, so float noise does not push
                    // duplicate entries.
                    if (g < m_nodes[v].G - 1e-5f)
                    { m_nodes[v].G = g; m_nodes[v].Parent = u; Push(g + H(vi, vj, gi, gj), v); }
                }
            }
            var cells = new List<Vector2>();
            // Follows Parent links from best back to the start cell; the list is then reversed
            // into start-to-goal order.
            for (int u = best; u >= 0; u = m_nodes[u].Parent)
            {
                cells.Add(CellPos(u % NX, u / NX));
                if (u == s) break;
            }
            cells.Reverse();
            // The exact goal is appended only when its cell was reached, the capsule fits at the
            // goal, and the last cell has a clear line to it.
            if (best == t && Geo.CapsuleFree(goal, m_boxes) && (cells.Count == 0 || LineFree(cells[cells.Count - 1], goal)))
                cells.Add(goal);
            // String-pull: from each point skip ahead to the furthest waypoint still in
            // clear line; a blocked start first steps onto the first cell.
            Vector2 cur = start;
            int i = 0;
            // LineFree from a blocked start fails at its first sample, so the first cell is taken
            // directly as the first waypoint.
            if (!startFree && cells.Count > 0) { m_path.Add(cells[0]); cur = cells[0]; i = 1; }
            while (i < cells.Count)
            {
                int j = i;
                // Extends j while each later cell is in clear line from cur; the first blocked
                // cell ends the scan, so j is the last cell of the unbroken run.
                for (int k = i + 1; k < cells.Count; k++)
                {
                    if (!LineFree(cur, cells[k])) break;
                    j = k;
                }
                // If even the next cell is blocked, j stays at i and that cell is added, so the
                // loop always advances.
                m_path.Add(cells[j]);
                cur = cells[j];
                i = j + 1;
            }
            // Also true for a partial path that stops short of the goal.
            return true;
        }

        /// <summary>
        /// Octile distance in cells: diagonals cover min(di,dj) and straight steps the rest. di=5,
        /// dj=2 gives 5 + 0.414*2 ≈ 5.83, the cost of 2 diagonal and 3 straight moves.
        /// </summary>
        static float H(int i, int j, int gi, int gj)
        {
            int di = System.Math.Abs(i - gi), dj = System.Math.Abs(j - gj);
            return System.Math.Max(di, dj) + 0.41421357f * System.Math.Min(di, dj);
        }

        // Walk the remaining path; replan every 0.25 s, when the goal moved more than
        // 8 units (at most every 0.1 s), or when the path ran out.
        public Vector2 Steer(Vector2 pivot, Vector2 goal, float now, float arrive)
        {
            // A goal jump forces a replan only when at least 0.1 s has passed since the last plan.
            bool goalMoved = (goal - m_goal).magnitude > Tuning.ReplanGoalMove && now - m_planAt >= 0.1f;
            if (now - m_planAt >= Tuning.ReplanGap || goalMoved || m_next >= m_path.Count)
            {
                m_planAt = now;
                // When planning fails, the dragon gets no direction from this call.
                if (!Plan(pivot, goal)) return Vector2.zero;
            }
            while (m_next < m_path.Count)
            {
                bool last = m_next == m_path.Count - 1;
                Vector2 target = m_path[m_next];
                // Intermediate waypoints count as reached within 3 units and the last within
                // arrive; reached ones are skipped within the same call.
                if ((target - pivot).magnitude <= (last ? arrive : 3f)) { m_next++; continue; }
                return (target - pivot).normalized;
            }
            // Path used up: zero now, and the next call replans because m_next has reached the
            // count.
            return Vector2.zero;
        }

        public void Clear()
        {
            // Drops the plan and rewinds the clock so the next Steer plans anew.
            m_path.Clear(); m_next = 0; m_planAt = -100f;
        }

        /// <summary>
        /// Number of waypoints not yet reached.
        /// </summary>
        public int Waypoints { get { return m_path.Count - m_next; } }
    }
}
