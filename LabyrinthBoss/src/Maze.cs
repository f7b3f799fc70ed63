/*
 * Loads the labyrinth grid and the station list once and serves the fight from them. Load fills
 * the char grid and checks each station against it; Build turns the grid into merged wall
 * colliders, tile sprites picked from neighbour masks, and one Gate per run of gate cells. Gates
 * report back through SetGateClosed, which caches Gates() so a gate's index lines up with its
 * cells. Walkable, Fits and BlocksSight read both the grid and those flags, and NextStep runs
 * breadth-first searches over them, falling back through CanSwingFrom, LaneOpen and InHeroReach
 * when the goal is out of reach.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace LabyrinthBoss
{
    // The labyrinth, read once from maze.txt. Grid coordinates are cells of 8x8 world units, cx 0..Cols-1 left to
    // right, cy 0..Rows-1 from the BOTTOM row up (y increases with cy). Each cell is '#' (wall), '.' or 'E' (floor),
    // 'H' (part of a horizontal gate), 'V' (part of a vertical gate), 'A' (Asterion's start) or ' ' (nothing).
    // stations.txt places the interactive wall objects. Every station whose type does not start with "Lever" belongs
    // to a group declared by a "Group" line and takes that group's type and phase.
    internal class Maze
    {
        public const float X0 = -136f;         // room-local x of column 0
        public const float Y0 = -64f;          // room-local y of row 0
        public const float Cell = 8f;          // collision grid cell
        public const float WallHeight = 10f;   // masonry height

        /// <summary>
        /// Indexed [cx, cy]; At is the bounds-checked reader.
        /// </summary>
        private char[,] m_grid;
        /// <summary>
        /// If several cells hold 'A', the last one read wins.
        /// </summary>
        public Vector2 AsterionStart;
        /// <summary>
        /// Built on the first SetGateClosed call; until then GateCellClosed treats every gate cell
        /// as open.
        /// </summary>
        private List<GateSpec> m_gateCache;

        public int Cols { get; private set; }
        public int Rows { get; private set; }

        public static Maze Load()
        {
            var m = new Maze();
            // Blank and ';' lines are dropped before rows are counted, so they never become rows.
            var lines = Util.ResourceText("maze.txt").Replace("\r", "").Split('\n')
                .Where(l => l.Length > 0 && !l.StartsWith(";")).ToList();
            m.Rows = lines.Count;
            // The grid is as wide as the longest line; shorter lines get ' ' cells past their end.
            m.Cols = lines.Max(r => r.Length);
            m.m_grid = new char[m.Cols, m.Rows];
            // maze.txt is written top row first, so row 0 of the text is cy = Rows-1.
            for (var ry = 0; ry < m.Rows; ry++)
            {
                var cy = m.Rows - 1 - ry;
                var line = lines[ry];
                for (var cx = 0; cx < m.Cols; cx++)
                {
                    var ch = cx < line.Length ? line[cx] : ' ';
                    m.m_grid[cx, cy] = ch;
                    if (ch == 'A') m.AsterionStart = m.CellCenter(cx, cy);
                }
            }
            // stations.txt: "<type> <cx> <cy> <phase> <aim> [group]" - maze cells and aim in degrees from +x.
            // Group lines: "Group <id> <phase> <type> <aims> <-> <name...>".
            foreach (var raw in Util.ResourceText("stations.txt").Replace("\r", "").Split('\n'))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";")) continue;
                // Runs of spaces or tabs separate fields; empty entries are removed, so padding
                // for alignment is harmless.
                var w = trimmed.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (w[0] == "Group")
                {
                    // w[5] is read by nothing; a name, if present, starts at w[6], otherwise the
                    // id doubles as the name.
                    if (w.Length < 6) throw new System.FormatException("stations.txt: short Group line: " + trimmed);
                    var g = new GroupSpec
                    {
                        Id = w[1], Phase = int.Parse(w[2]), Type = w[3], Aims = ParseAngles(w[4]),
                        Name = w.Length > 6 ? string.Join(" ", w, 6, w.Length - 6) : w[1]
                    };
                    // Group ids must be unique, and a group must come before any station naming
                    // it, because members are looked up as each line is read.
                    if (m.Groups.Any(x => x.Id == g.Id)) throw new System.FormatException("stations.txt: group " + g.Id + " is defined twice");
                    m.Groups.Add(g);
                    continue;
                }
                // Aim is parsed with the invariant culture, so "22.5" reads the same everywhere;
                // malformed numbers throw.
                if (w.Length < 5) throw new System.FormatException("stations.txt: short station line: " + trimmed);
                var s = new StationSpec
                {
                    Type = w[0], Cx = int.Parse(w[1]), Cy = int.Parse(w[2]), Phase = int.Parse(w[3]),
                    Aim = float.Parse(w[4], CultureInfo.InvariantCulture)
                };
                // Stations must sit on a '#' cell, one per cell; IsWall later leaves these cells
                // out of the collision walls.
                if (m.At(s.Cx, s.Cy) != '#')
                    throw new System.FormatException("station " + s.Type + " at " + s.Cx + "," + s.Cy + " is not on a wall cell");
                if (m.IsStation(s.Cx, s.Cy))
                    throw new System.FormatException("station " + s.Type + " at " + s.Cx + "," + s.Cy + " shares its cell with another station");
                // Lever stations need no group and ignore any sixth word.
                if (!s.Type.StartsWith("Lever", System.StringComparison.Ordinal))
                {
                    var house = w.Length > 5 ? m.Groups.FirstOrDefault(x => x.Id == w[5]) : null;
                    if (house == null)
                    {
                        // A skipped trap joins neither Stations nor the station cells, so its cell
                        // stays a plain wall.
                        Util.Warn("stations.txt: trap " + s.Type + " at " + s.Cx + "," + s.Cy + " names no defined group, skipped");
                        continue;
                    }
                    // A group speaks with one voice: every member takes the group's kind and phase.
                    if (house.Type != s.Type || house.Phase != s.Phase)
                    {
                        Util.Warn("stations.txt: trap at " + s.Cx + "," + s.Cy + " does not match group " + house.Id +
                            "; it takes the group's kind and phase");
                        s.Type = house.Type;
                        s.Phase = house.Phase;
                    }
                    s.Group = house.Id;
                    house.Members.Add(s);
                }
                m.Stations.Add(s);
                m.m_stationCells.Add(Key(s.Cx, s.Cy));
            }
            if (m.AsterionStart == Vector2.zero) throw new System.FormatException("maze.txt has no 'A' cell");
            return m;
        }

        // "45,90,135" -> three angles; "-" -> none.
        private static float[] ParseAngles(string s)
        {
            // Returns null rather than an empty array.
            if (string.IsNullOrEmpty(s) || s == "-") return null;
            return s.Split(',').Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// cx goes in the high 32 bits, cy in the low 32; NextStep unpacks with &gt;&gt; 32 and
        /// (int)(uint).
        /// </summary>
        private static long Key(int cx, int cy) { return ((long)cx << 32) | (uint)cy; }

        // One char probe; outside the grid, blank.
        public char At(int cx, int cy)
        {
            if (cx < 0 || cy < 0 || cx >= Cols || cy >= Rows) return ' ';
            return m_grid[cx, cy];
        }

        public bool IsStation(int cx, int cy) { return m_stationCells.Contains(Key(cx, cy)); }

        // Stations stand on wall cells but get their own geometry, so they are no collision wall.
        public bool IsWall(int cx, int cy) { return At(cx, cy) == '#' && !IsStation(cx, cy); }

        // Same cells, but stations count as masonry too.
        public bool IsWallVisual(int cx, int cy) { return At(cx, cy) == '#'; }

        /// <summary>
        /// Tries six cells, one column either side and this row plus the one below, so a point
        /// slightly off a fitting cell still passes.
        /// </summary>
        public bool FitsNear(int cx, int cy)
        {
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 0; dy++)
                    if (Fits(cx + dx, cy + dy)) return true;
            return false;
        }

        public Vector2 CellMin(int cx, int cy)
        {
            // Example: cell (2, 3) starts at (-136 + 16, -64 + 24) = (-120, -40) room-local.
            return new Vector2(X0 + cx * Cell, Y0 + cy * Cell);
        }

        public Vector2 CellCenter(int cx, int cy)
        {
            // Half a cell in from CellMin, so cell (2, 3) centres on (-116, -36).
            return CellMin(cx, cy) + new Vector2(4f, 4f);
        }

        public void CellOf(Vector2 local, out int cx, out int cy)
        {
            // FloorToInt, so points left of X0 or below Y0 give negative cells, which At reports
            // as blank. Example: (-130, -60) gives (0.75, 0.5), so cell (0, 0).
            cx = Mathf.FloorToInt((local.x - X0) / Cell);
            cy = Mathf.FloorToInt((local.y - Y0) / Cell);
        }

        // Merges the collision walls into rectangles, greedily: widest run first, then as far down as the run holds.
        public List<CellRect> WallRects()
        {
            // used marks cells already taken, so each wall cell lands in exactly one rectangle.
            var used = new bool[Cols, Rows];
            var rects = new List<CellRect>();
            // Rows are scanned top down, so each rectangle grows downward from its top-left cell.
            for (var cy = Rows - 1; cy >= 0; cy--)
            {
                for (var cx = 0; cx < Cols; cx++)
                {
                    if (used[cx, cy] || !IsWall(cx, cy)) continue;
                    var width = 1;
                    while (cx + width < Cols && IsWall(cx + width, cy) && !used[cx + width, cy]) width++;
                    var height = 1;
                    while (cy - height >= 0 && Enumerable.Range(cx, width).All(x => IsWall(x, cy - height) && !used[x, cy - height])) height++;
                    for (var x = cx; x < cx + width; x++)
                        for (var y = cy - height + 1; y <= cy; y++)
                            used[x, y] = true;
                    rects.Add(new CellRect(cx, cy - height + 1, width, height));
                }
            }
            return rects;
        }

        // Each run of adjacent 'H' cells (left to right) or 'V' cells (bottom up) is one gate; horizontal gates
        // come first, each kind ordered by column.
        public List<GateSpec> Gates()
        {
            var gates = new List<GateSpec>();
            // Holds cells already claimed by a run, so later cells of the same run do not start
            // gates of their own.
            var seen = new HashSet<long>();
            // cy rises, so a vertical run is first met at its bottom cell and measured upward.
            for (var cy = 0; cy < Rows; cy++)
            {
                for (var cx = 0; cx < Cols; cx++)
                {
                    var ch = At(cx, cy);
                    if (ch != 'H' && ch != 'V') continue;
                    if (seen.Contains(Key(cx, cy))) continue;
                    var spec = new GateSpec { Horizontal = ch == 'H', Cx = cx, Cy = cy, Length = 0 };
                    if (spec.Horizontal)
                    {
                        while (At(cx + spec.Length, cy) == 'H')
                        {
                            seen.Add(Key(cx + spec.Length, cy));
                            spec.Length++;
                        }
                    }
                    else
                    {
                        while (At(cx, cy + spec.Length) == 'V')
                        {
                            seen.Add(Key(cx, cy + spec.Length));
                            spec.Length++;
                        }
                    }
                    gates.Add(spec);
                }
            }
            // OrderBy is stable, so same-kind gates in one column keep their row order. Build
            // numbers gates in this order and SetGateClosed caches the same list, so index i names
            // the same gate in both.
            return gates.OrderBy(g => g.Horizontal ? 0 : 1).ThenBy(g => g.Cx).ToList();
        }

        public void SetGateClosed(int index, bool closed)
        {
            // Cached from the same Gates() list Build numbered, so Gate.Index i matches
            // m_gateClosed[i]; an out-of-range index is ignored.
            if (m_gateCache == null)
            {
                m_gateCache = Gates();
                m_gateClosed = new bool[m_gateCache.Count];
            }
            if (index >= 0 && index < m_gateClosed.Length) m_gateClosed[index] = closed;
        }

        private bool GateCellClosed(int cx, int cy)
        {
            if (m_gateCache == null) return false;
            // Linear scan; the first gate whose span covers the cell decides.
            for (var i = 0; i < m_gateCache.Count; i++)
            {
                var g = m_gateCache[i];
                var inside = g.Horizontal
                    ? cy == g.Cy && cx >= g.Cx && cx < g.Cx + g.Length
                    : cx == g.Cx && cy >= g.Cy && cy < g.Cy + g.Length;
                if (inside) return m_gateClosed[i];
            }
            return false;
        }

        // Floor, spawn, or a gate tile with its gate open.
        private bool Walkable(int cx, int cy)
        {
            var ch = At(cx, cy);
            if (ch == '.' || ch == 'A' || ch == 'E') return true;
            // Everything else blocks, including '#', ' ' and cells off the grid.
            return (ch == 'H' || ch == 'V') && !GateCellClosed(cx, cy);
        }

        // A cell a 3x2-cell body can stand in.
        public bool Fits(int cx, int cy)
        {
            // The body is anchored at its bottom-centre cell and spans cx-1..cx+1 by cy..cy+1.
            for (var x = cx - 1; x <= cx + 1; x++)
                for (var y = cy; y <= cy + 1; y++)
                    if (!Walkable(x, y)) return false;
            return true;
        }

        // Breadth-first search over the cells the body fits in. Returns the next cell centre towards the goal; when
        // the goal cannot be reached, the target is the nearest cell to swing from, else one with an open lane to
        // it, else one out of the hero's reach. A body stuck where it doesn't fit first walks to the nearest fit.
        public bool NextStep(Vector2 from, Vector2 goal, out Vector2 step, out bool reachesGoal)
        {
            step = from;
            reachesGoal = false;
            int sx, sy;
            CellOf(from, out sx, out sy);
            // The start cell fails Fits, so a first search over merely walkable cells looks for
            // the nearest cell that fits.
            if (!Fits(sx, sy))
            {
                var prev = new Dictionary<long, long>();
                var queue = new Queue<int[]>();
                // Seeds are the walkable cells among the nine around and including the start;
                // their prev is the -1 root mark.
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        if (Walkable(sx + dx, sy + dy) && !prev.ContainsKey(Key(sx + dx, sy + dy)))
                        {
                            prev[Key(sx + dx, sy + dy)] = -1L;
                            queue.Enqueue(new[] { sx + dx, sy + dy });
                        }
                    }
                }
                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    if (Fits(c[0], c[1]))
                    {
                        // The walk back stops at the cell one past a seed, or at the seed when the
                        // found cell is one. Example: s0 -> s1 -> s2 -> s3 yields s1. reachesGoal
                        // stays false.
                        var k = Key(c[0], c[1]);
                        while (prev[k] != -1L && prev[prev[k]] != -1L) k = prev[k];
                        step = CellCenter((int)(k >> 32), (int)(uint)k);
                        return true;
                    }
                    for (var dir = 0; dir < 4; dir++)
                    {
                        var nx = c[0] + DX[dir];
                        var ny = c[1] + DY[dir];
                        var nk = Key(nx, ny);
                        if (!prev.ContainsKey(nk) && Walkable(nx, ny))
                        {
                            prev[nk] = Key(c[0], c[1]);
                            queue.Enqueue(new[] { nx, ny });
                        }
                    }
                }
                // No fitting cell is reachable: step stays at from and the caller gets false.
                return false;
            }

            // The start fits here, so this search moves in four directions only between cells that
            // fit, with no early exit; every reachable cell ends up in visited.
            int gx, gy;
            CellOf(goal, out gx, out gy);
            var came = new Dictionary<long, long>();
            var open = new Queue<int[]>();
            var visited = new List<int[]>();
            open.Enqueue(new[] { sx, sy });
            came[Key(sx, sy)] = -1L;
            var bx = sx;
            var by = sy;
            // Tracks the reachable cell whose centre is nearest the goal by squared distance; the
            // start is the first candidate.
            var best = (CellCenter(sx, sy) - goal).sqrMagnitude;
            while (open.Count > 0)
            {
                var c = open.Dequeue();
                visited.Add(c);
                var d = (CellCenter(c[0], c[1]) - goal).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    bx = c[0];
                    by = c[1];
                }
                for (var dir = 0; dir < 4; dir++)
                {
                    var nx = c[0] + DX[dir];
                    var ny = c[1] + DY[dir];
                    var nk = Key(nx, ny);
                    if (!came.ContainsKey(nk) && Fits(nx, ny))
                    {
                        came[nk] = Key(c[0], c[1]);
                        open.Enqueue(new[] { nx, ny });
                    }
                }
            }
            // Within one cell on both axes counts, so a best cell diagonal to the goal's cell
            // still reaches it.
            reachesGoal = Mathf.Abs(bx - gx) <= 1 && Mathf.Abs(by - gy) <= 1;
            if (!reachesGoal)
            {
                // Each fallback takes the visited cell nearest the goal that passes its test; a
                // later one runs only if the earlier found nothing, and if all fail the nearest
                // cell stays the target.
                var target = Best(visited, goal, c => CanSwingFrom(c, goal))
                    ?? Best(visited, goal, c => LaneOpen(CellCenter(c[0], c[1]), goal))
                    ?? Best(visited, goal, c => !InHeroReach(CellCenter(c[0], c[1]), goal));
                if (target != null)
                {
                    bx = target[0];
                    by = target[1];
                }
            }
            // The target is the start cell itself.
            if (bx == sx && by == sy)
            {
                var centre = CellCenter(sx, sy);
                // 2.25 is 1.5 squared: a body more than 1.5 units from its cell centre is
                // re-centred first.
                if ((centre - from).sqrMagnitude > 2.25f)
                {
                    step = centre;
                    return true;
                }
                // Already centred: step onto the goal if it is reached, else hold at the centre
                // and return false.
                step = reachesGoal ? goal : centre;
                return reachesGoal;
            }
            // The came chain is walked back to the cell whose parent is the start; breadth-first
            // order makes that the first move of a shortest path in cell steps.
            var key = Key(bx, by);
            var start = Key(sx, sy);
            while (came[key] != start) key = came[key];
            step = CellCenter((int)(key >> 32), (int)(uint)key);
            return true;
        }

        private static int[] Best(List<int[]> cells, Vector2 goal, System.Func<int[], bool> ok)
        {
            int[] best = null;
            var bestDist = float.MaxValue;
            foreach (var c in cells)
            {
                // Same value as CellCenter, computed inline because this method is static.
                var d = (new Vector2(X0 + c[0] * Cell + 4f, Y0 + c[1] * Cell + 4f) - goal).sqrMagnitude;
                if (d < bestDist && ok(c))
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        private bool BlocksSight(int cx, int cy)
        {
            var ch = At(cx, cy);
            if (ch == '#') return true;
            if (ch == 'H' || ch == 'V') return GateCellClosed(cx, cy);
            return false;
        }

        private bool SightClear(Vector2 a, Vector2 b)
        {
            var delta = b - a;
            // About one sample per world unit; i runs 1..steps-1, so neither end is tested. A
            // 10-unit line samples at 1 through 9 units.
            var steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude));
            for (var i = 1; i < steps; i++)
            {
                int cx, cy;
                CellOf(a + delta * ((float)i / steps), out cx, out cy);
                if (BlocksSight(cx, cy)) return false;
            }
            return true;
        }

        private bool CanSwingFrom(int[] c, Vector2 goal)
        {
            var pivot = CellCenter(c[0], c[1]);
            // The point WallHeight above the pivot must lie within 18 units of a point 8 above the
            // goal; sight is then tested between two slightly raised points.
            if ((pivot + new Vector2(0f, WallHeight) - (goal + new Vector2(0f, 8f))).magnitude > 18f) return false;
            return SightClear(pivot + new Vector2(0f, 2.5f), goal + new Vector2(0f, 0.5f));
        }

        // A three-cell-wide lane free of sight blockers from one point to the other.
        private bool LaneOpen(Vector2 from, Vector2 goal)
        {
            var delta = goal - from;
            // Samples about every 2 units and, unlike SightClear, includes the goal's own cell;
            // each sample checks its cell and the columns either side, so the lane widens in x
            // only.
            var steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 2f));
            for (var i = 1; i <= steps; i++)
            {
                int cx, cy;
                CellOf(from + delta * ((float)i / steps), out cx, out cy);
                if (BlocksSight(cx - 1, cy) || BlocksSight(cx, cy) || BlocksSight(cx + 1, cy)) return false;
            }
            return true;
        }

        private static bool InHeroReach(Vector2 pivot, Vector2 goal)
        {
            // True when the goal lies under 25 units sideways of the pivot and between 15 below
            // and 60 above it.
            var dx = Mathf.Abs(goal.x - pivot.x);
            var dy = goal.y - pivot.y;
            return dx < 25f && dy > -15f && dy < 60f;
        }

        public Vector3 World(Room room, Vector2 local)
        {
            var origin = room.transform.position;
            // Only the room's x and y are added; z is always 0.
            return new Vector3(origin.x + local.x, origin.y + local.y, 0f);
        }

        // Spawns the wall colliders, the wall sprites and the gates into the room.
        public Built Build(Room room)
        {
            var built = new Built { Room = room };
            // Rooms on layer 12 get all their sprites, gates included, built disabled.
            var hidden = room.gameObject.layer == 12;
            foreach (var r in WallRects())
            {
                var min = CellMin(r.x, r.y);
                var size = new Vector2(r.width * Cell, r.height * Cell);
                var wall = new GameObject("LabyWall");
                wall.layer = 9;
                wall.transform.SetParent(room.transform, false);
                wall.transform.position = World(room, min + size * 0.5f);
                // Colliders are 50 deep in z; each rectangle is also registered with the room
                // through AddPropRect.
                wall.AddComponent<BoxCollider>().size = new Vector3(size.x, size.y, 50f);
                var corner = World(room, min);
                room.AddPropRect(new Rect(corner.x, corner.y, size.x, size.y));
                built.Walls.Add(wall);
            }
            var atlas = Templates.EnvSheet.Atlas;
            var tops = Templates.EnvSheet.Frames("top");
            var faces = Templates.EnvSheet.Frames("face");
            for (var cy = 0; cy < Rows; cy++)
            {
                for (var cx = 0; cx < Cols; cx++)
                {
                    if (!IsWallVisual(cx, cy)) continue;
                    // 7 and 13 are odd, so this is the parity of cx + cy: a checkerboard of two
                    // variants.
                    var variant = (cx * 7 + cy * 13) & 1;
                    // Wall neighbours as bits: up 1, right 2, down 4, left 8. A cell walled above
                    // and left is 9, so variant 1 takes top frame 25; the "top" frames need 32
                    // entries.
                    var neighbours = (IsWallVisual(cx, cy + 1) ? 1 : 0) | (IsWallVisual(cx + 1, cy) ? 2 : 0) |
                        (IsWallVisual(cx, cy - 1) ? 4 : 0) | (IsWallVisual(cx - 1, cy) ? 8 : 0);
                    // pos is the cell's bottom centre; the top sprite is lifted by WallHeight
                    // through its offset.
                    var pos = World(room, CellMin(cx, cy) + new Vector2(4f, 0f));
                    var top = MakeSprite(room, "LabyWallTop", pos, atlas, tops[variant * 16 + neighbours], new Vector2(0f, WallHeight), hidden);
                    // Only cells with no wall below show a front face.
                    if (!IsWallVisual(cx, cy - 1))
                    {
                        // Left 1 and right 2 mark neighbours that also show a face; faces are
                        // indexed variant * 4 + sides, so "face" needs 8 frames.
                        var sides = (HasFace(cx - 1, cy) ? 1 : 0) + (HasFace(cx + 1, cy) ? 2 : 0);
                        MakeSprite(room, "LabyWallFace", pos, atlas, faces[variant * 4 + sides], Vector2.zero, hidden)
                            .transform.SetParent(top.transform, true);
                    }
                }
            }
            // Index i is the gate's position in Gates(), the same list SetGateClosed caches.
            var specs = Gates();
            for (var i = 0; i < specs.Count; i++)
                built.Gates.Add(Gate.Create(this, room, i, specs[i], hidden));
            return built;
        }

        private bool HasFace(int cx, int cy)
        {
            return IsWallVisual(cx, cy) && !IsWallVisual(cx, cy - 1);
        }

        public static GameObject MakeSprite(Room room, string name, Vector3 world, exAtlas atlas, int index, Vector2 offset, bool hidden)
        {
            var go = new GameObject(name);
            go.transform.SetParent(room.transform, false);
            // Rounded to whole world units; z is always 0.
            go.transform.position = new Vector3(Mathf.Round(world.x), Mathf.Round(world.y), 0f);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            var sprite = go.AddComponent<exSprite>();
            sprite.anchor = exPlane.Anchor.BotCenter;
            sprite.offset = offset;
            sprite.SetSprite(atlas, index, false);
            sprite.enabled = !hidden;
            go.AddComponent<DepthHandler>();
            return go;
        }

        public readonly List<StationSpec> Stations = new List<StationSpec>();
        public readonly List<GroupSpec> Groups = new List<GroupSpec>();
        private readonly HashSet<long> m_stationCells = new HashSet<long>();
        /// <summary>
        /// Empty until SetGateClosed sizes it to the cached gate list.
        /// </summary>
        private bool[] m_gateClosed = new bool[0];

        /// <summary>
        /// Four-neighbour offsets paired by index: right, left, up, down.
        /// </summary>
        private static readonly int[] DX = { 1, -1, 0, 0 };
        private static readonly int[] DY = { 0, 0, 1, -1 };

        /// <summary>
        /// Cx, Cy is the run's first cell, leftmost for horizontal and lowest for vertical; Length
        /// counts cells.
        /// </summary>
        public class GateSpec
        {
            public bool Horizontal;
            public int Cx;
            public int Cy;
            public int Length;
        }

        /// <summary>
        /// What Build returns: the room, one collider object per merged wall rectangle, and the
        /// gates in index order.
        /// </summary>
        public class Built
        {
            public Room Room;
            public readonly List<GameObject> Walls = new List<GameObject>();
            public readonly List<Gate> Gates = new List<Gate>();
        }
    }
}
