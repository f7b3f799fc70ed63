/*
 * Models the dragon's cave for its fight. It tracks a list of covers (the heap, mounds and mimics)
 * and answers line-of-fire queries against that list and the room polygon. It also aims the
 * firewash fan of glow rays and fire tongues and manages spills of new cold mounds. IgnisHoard
 * owns the shared state: the cover list, the mounds, tracked puffs and boulders, spill slots, and
 * a Version counter bumped whenever cover or pool state changes. IgnisFirewash asks the hoard
 * where each ray stops, and IgnisFx plays short tile animations that remove themselves. Build must
 * run before queries, and Step is driven every frame to advance mounds, puffs and regrowth.
 */
using System;
using System.Collections.Generic;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace DragonBoss
{
    // --- Firewash -------------------------------------------------------

    internal sealed class IgnisFirewash
    {
        /// <summary>
        /// Total angle of the fan in degrees, split evenly across RayCount rays.
        /// </summary>
        const float FanSpan = 100f;
        const int RayCount = 31;
        /// <summary>
        /// Longest reach of any ray, used as the cap passed to RayToPolygon.
        /// </summary>
        const float RayMax = 160f;

        readonly IgnisHoard m_hoard;
        readonly GameObject[] m_rays;
        /// <summary>
        /// Tracks whether any glow could be showing, so Hide can return at once when Refresh has
        /// not run since the last Hide.
        /// </summary>
        bool m_shown;

        public IgnisFirewash(IgnisHoard hoard)
        {
            m_hoard = hoard;
            // One pooled glow sprite per ray, created hidden and reused by Refresh rather than
            // rebuilt each frame.
            m_rays = new GameObject[RayCount];
            ClipLibrary tiles = Templates.Tiles;
            for (int i = 0; i < m_rays.Length; i++)
            {
                // MidLeft anchor puts the sprite's pivot at its left edge, so rotating and
                // stretching it along x grows the glow outward from its start point.
                exSprite sprite = KitArt.CreateSprite(hoard.Room.transform, tiles.Sheet, "IgnisGlowRay", 0,
                    hoard.World(Vector2.zero), exPlane.Anchor.MidLeft, false, 0f);
                KitArt.Animate(sprite, null, tiles["IgnisGlowRay"], true);
                m_rays[i] = sprite.gameObject;
                m_rays[i].SetActive(false);
            }
        }

        /// <summary>
        /// Spreads rays evenly from aim-50 to aim+50 degrees; with aim 90, ray 0 is at 40, ray 15
        /// at 90 and ray 30 at 140, one step being 100/30 ≈ 3.33 degrees.
        /// </summary>
        public static float RayAngle(int i, float aim)
        {
            return aim - FanSpan * 0.5f + FanSpan * i / (RayCount - 1);
        }

        /// <summary>
        /// Unit vector for an angle in degrees, so distances along it are true lengths.
        /// </summary>
        public static Vector2 Dir(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        /// <summary>Arc a fan ray stops at: wall, or first cover face it meets.</summary>
        public float Stop(Vector2 origin, float deg, out Cover cover)
        {
            // First finds the wall distance, then checks only the segment up to that wall for
            // cover, so cover behind a wall is never reported.
            Vector2 dir = Dir(deg);
            float wall = IgnisHoard.RayToPolygon(origin, dir, RayMax);
            float t;
            // t is a 0..1 fraction of the segment, not a distance; it is scaled by wall below.
            cover = m_hoard.FirstCover(origin, origin + dir * wall, out t);
            // With a wall at 80 and cover entered at t 0.25, the ray stops at 20. Max clamps any
            // negative t to zero.
            return cover != null ? wall * Mathf.Max(0f, t) : wall;
        }

        public void Hide()
        {
            if (!m_shown)
            {
                return;
            }
            m_shown = false;
            for (int i = 0; i < m_rays.Length; i++)
            {
                if (m_rays[i] != null)
                {
                    m_rays[i].SetActive(false);
                }
            }
        }

        /// <summary>Glow that stops where each ray stops.</summary>
        public void Refresh(Vector2 origin, float aim)
        {
            m_shown = true;
            for (int i = 0; i < m_rays.Length; i++)
            {
                GameObject ray = m_rays[i];
                if (ray == null)
                {
                    continue;
                }
                float deg = RayAngle(i, aim);
                Cover cover;
                // Glow starts GlowRayStart out from the origin, so its visible length is the stop
                // distance minus that offset.
                float stop = Stop(origin, deg, out cover) - Tuning.GlowRayStart;
                // Rays with less than one unit left, for example when cover sits right at the
                // muzzle, are hidden instead of drawn with a tiny or negative scale.
                if (stop < 1f)
                {
                    // SetActive is only called on a real change, to avoid toggling every frame.
                    if (ray.activeSelf)
                    {
                        ray.SetActive(false);
                    }
                    continue;
                }
                if (!ray.activeSelf)
                {
                    ray.SetActive(true);
                }
                Vector3 at = m_hoard.World(origin + Dir(deg) * Tuning.GlowRayStart);
                // Fixed depth 50 keeps every glow ray on the same layer whatever the world z of
                // the origin.
                ray.transform.position = new Vector3(at.x, at.y, 50f);
                ray.transform.rotation = Quaternion.Euler(0f, 0f, deg);
                // x scale is the visible length divided by 4, so a 40-unit stretch gives a scale
                // of 10.
                ray.transform.localScale = new Vector3(stop / 4f, 1f, 1f);
            }
        }

        /// <summary>
        /// Fire the crest: one identical tongue per ray, each reaching to the
        /// wall along its own ray.
        /// </summary>
        public int Release(Vector2 origin, float aim, int key, GameObject owner)
        {
            int count = 0;
            for (int i = 0; i < RayCount; i++)
            {
                float deg = RayAngle(i, aim);
                Vector2 dir = Dir(deg);
                // Unlike the glow, a tongue is given the full wall distance; cover is not
                // consulted here.
                float wall = IgnisHoard.RayToPolygon(origin, dir, RayMax);
                // A wall at or inside the spawn offset leaves no room to fly, so that ray spawns
                // nothing.
                if (wall <= Tuning.TongueSpawnOut)
                {
                    continue; // leaning on it
                }
                Vector2 start = origin + dir * Tuning.TongueSpawnOut;
                GameObject fx = KitFx.SpawnOwned(Templates.TongueFx,
                    m_hoard.World(start), deg, owner, false);
                // A failed spawn is skipped and not counted.
                if (fx == null)
                {
                    continue;
                }
                IgnisTongue tongue = fx.GetComponent<IgnisTongue>();
                if (tongue != null)
                {
                    // Every tongue from one release shares the same key, so the mounds it heats
                    // can tell which fire hit them.
                    tongue.Init(m_hoard, origin, dir, Tuning.TongueSpawnOut, wall, key);
                }
                // Counts each spawned effect, even one lacking an IgnisTongue component.
                count++;
            }
            // Returns how many tongues actually spawned, from zero up to RayCount.
            return count;
        }
    }

    // --- Cues -----------------------------------------------------------

    internal sealed class IgnisOneShot : MonoBehaviour
    {
        public float Life;
        public Transform Follow;
        public Vector3 FollowOffset;
        float m_age;

        /// <summary>
        /// Destroys its object once its age reaches Life; a Life of zero removes it on the first
        /// Update.
        /// </summary>
        void Update()
        {
            m_age += Time.deltaTime;
            if (Follow != null)
            {
                // Follows only in x and y and keeps its own z, so the draw depth set at creation
                // is preserved.
                Vector3 p = Follow.position + FollowOffset;
                transform.position = new Vector3(p.x, p.y, transform.position.z);
            }
            if (m_age >= Life)
            {
                Destroy(gameObject);
            }
        }
    }

    internal static class IgnisFx
    {
        /// <summary>Play a one-shot tile animation and remove it when done.</summary>
        public static GameObject OneShot(Transform parent, string clip, Vector2 world, float heightOffset,
            exPlane.Anchor anchor, Transform follow = null)
        {
            try
            {
                // Returns null without creating anything when the env library or the clip is
                // missing, so callers must allow for a null result.
                ClipLibrary env = Templates.Env;
                if (env == null || !env.Has(clip))
                {
                    return null;
                }
                exSprite spr = KitArt.CreateSprite(parent, env.Sheet, clip, 0,
                    new Vector3(world.x, world.y, 0f), anchor, true, heightOffset);
                exSpriteAnimClip anim = env[clip];
                KitArt.Animate(spr, null, anim, true);
                IgnisOneShot shot = spr.gameObject.AddComponent<IgnisOneShot>();
                // Lives just past one pass of the clip, so the last frame shows before removal.
                shot.Life = anim.length + 0.02f;
                if (follow != null)
                {
                    shot.Follow = follow;
                    // Stores the starting offset from the followed transform, so the effect keeps
                    // that same relative spot as it moves.
                    shot.FollowOffset = new Vector3(world.x - follow.position.x, world.y - follow.position.y, 0f);
                }
                return spr.gameObject;
            }
            catch (Exception e)
            {
                if (Plugin.Ctx != null)
                {
                    // The key includes the clip name, so each failing clip warns once.
                    Plugin.Ctx.Log.WarnOnce("oneshot " + clip, e);
                }
                return null;
            }
        }
    }

    // --- Hoard ----------------------------------------------------------

    /// <summary>
    /// A piece of cover the solver can see: a mimic's present shape, a
    /// mound's full rock or live pool, or the heap.
    /// </summary>
    internal sealed class Cover
    {
        /// <summary>
        /// Kind chooses which of the fields below is meaningful: Mound, Mimic, or Static for the
        /// heap.
        /// </summary>
        public CoverKind Kind;
        public IgnisMound Mound;
        public IgnisMimic Mimic;
        public Rect Static;

        /// <summary>
        /// Heap cover is always active. Mound and mimic cover is active only while the object
        /// exists and reports it stops fire or is cover.
        /// </summary>
        public bool Active
        {
            get
            {
                switch (Kind)
                {
                    case CoverKind.Mound: return Mound != null && Mound.StopsFire;
                    case CoverKind.Mimic: return Mimic != null && Mimic.IsCover;
                    default: return true;
                }
            }
        }

        /// <summary>
        /// Box is in room-local coordinates and is read freshly each time, so mound and mimic boxes
        /// track their present state.
        /// </summary>
        public Rect Box
        {
            get
            {
                switch (Kind)
                {
                    case CoverKind.Mound: return Mound.Box;
                    case CoverKind.Mimic: return Mimic.CoverBoxLocal;
                    default: return Static;
                }
            }
        }
    }

    internal sealed class IgnisHoard
    {
        sealed class Puff
        {
            /// <summary>
            /// Puff: a tracked projectile, its room-local position at the last check, and the fire
            /// key it carries.
            /// </summary>
            public GameObject Go;
            public Vector2 Last;
            public int Key;
        }

        public readonly IgnisBoss Boss;
        public readonly Room Room;

        public readonly List<IgnisMound> Mounds = new List<IgnisMound>();
        public readonly List<Cover> Covers = new List<Cover>();
        public readonly List<IgnisMimic> Mimics = new List<IgnisMimic>();

        readonly List<Puff> m_puffs = new List<Puff>();
        readonly List<IgnisBoulder> m_boulders = new List<IgnisBoulder>();
        /// <summary>
        /// One flag per spill point in Layout.Spills, set when a cold mound occupies it and cleared
        /// by ReleaseSpill.
        /// </summary>
        readonly bool[] m_spillUsed;
        exSpriteAnimation m_heapAnim;
        /// <summary>
        /// Time at which the heap returns from its rattle clip to its idle clip; -1 means no rattle
        /// is pending.
        /// </summary>
        float m_heapRattleEnd = -1f;
        /// <summary>
        /// Next time regrowth may spill; float.MaxValue disables regrowth until StartRegrowth.
        /// </summary>
        float m_regrowAt;
        /// <summary>
        /// Fire key counter; NextKey pre-increments it, so the first key issued is 1.
        /// </summary>
        int m_key;

        /// <summary>Cover and pool state changed.</summary>
        public int Version { get; private set; }
        /// <summary>
        /// Raised by OnPool after Version has already been bumped.
        /// </summary>
        public event Action<IgnisMound> PoolFormed;

        public IgnisHoard(IgnisBoss boss, Room room)
        {
            Boss = boss;
            Room = room;
            m_spillUsed = new bool[Layout.Spills.Length];
        }

        /// <summary>Unpaused time, so phase hitstop cannot freeze a timer.</summary>
        public float Now
        {
            get { return Boss.UnpausedTime; }
        }

        public int NextKey()
        {
            // Each call returns a fresh key, letting one burst of fire be told apart from another.
            return ++m_key;
        }

        /// <summary>
        /// Consumers can compare Version with a saved value to learn whether cover or pools have
        /// changed since they last looked.
        /// </summary>
        public void Touch()
        {
            Version++;
        }

        public Vector3 World(Vector2 local)
        {
            return Boss.World(local);
        }

        public Vector2 Local(Vector3 world)
        {
            return Boss.RoomLocal(world);
        }

        // --- Build ----------------------------------------------------

        public void Build()
        {
            BuildOverlays();

            // The heap is both a room wall and a cover entry, so it blocks movement and stops
            // fire.
            KitRoom.AddWall(Room, Layout.Heap, "IgnisHeapWall", 22, true);
            Covers.Add(new Cover { Kind = CoverKind.Heap, Static = Layout.Heap });

            exSprite heap = KitArt.CreateSprite(Room.transform, Templates.Env.Sheet, "IgnisHeap", 0,
                World(Layout.HeapSprite), exPlane.Anchor.BotCenter, true, 0f);
            // The rattle clip is registered alongside the idle heap clip so Rattle and Step can
            // switch between them.
            m_heapAnim = KitArt.Animate(heap, new exSpriteAnimClip[] { Templates.Env["IgnisHeapRattle"] },
                Templates.Env["IgnisHeap"], true);

            for (int i = 0; i < Layout.Mounds.Length; i++)
            {
                // Fixed mounds are named M1, M2 and so on, and carry no spill slot (-1).
                AddMound(new IgnisMound(this, Layout.Mounds[i], "M" + (i + 1), false, false, -1));
            }

            // Without a mimic template the mimic spots stand as inert mounds.
            if (Templates.MimicTemplate == null)
            {
                for (int m = 0; m < Layout.Mimics.Length; m++)
                {
                    // Mimic spots fall back to inert mounds named X1, X2 and so on.
                    AddMound(new IgnisMound(this, Layout.Mimics[m], "X" + (m + 1), true, false, -1));
                }
            }

            // Regrowth stays off after Build until StartRegrowth is called.
            m_regrowAt = float.MaxValue;
        }

        /// <summary>
        /// The cave's floor and back wall overlays. Sprites only: no
        /// collider, no cover.
        /// </summary>
        void BuildOverlays()
        {
            try
            {
                // Failure here is caught and logged once, and the cave still builds without the
                // overlays.
                exSprite floor = KitArt.CreateSprite(Room.transform, Templates.Tiles.Sheet, "IgnisFloorCave", 0,
                    World(Vector2.zero), exPlane.Anchor.MidCenter, false, 0f);
                Vector3 fp = floor.transform.position;
                floor.transform.position = new Vector3(fp.x, fp.y, Layout.FloorCaveZ);

                exSprite wall = KitArt.CreateSprite(Room.transform, Templates.Tiles.Sheet, "IgnisBackWall", 0,
                    World(Layout.BackWall), exPlane.Anchor.BotLeft, false, 0f);
                Vector3 wp = wall.transform.position;
                wall.transform.position = new Vector3(wp.x, wp.y, Layout.BackWallZ);
            }
            catch (Exception e)
            {
                Boss.Ctx.Log.WarnOnce("ignis overlays", "the cave overlays failed, the vanilla floor shows: " + e.Message);
            }
        }

        void AddMound(IgnisMound m)
        {
            // Each mound also becomes a cover entry, and Touch marks the change for anyone
            // watching Version.
            Mounds.Add(m);
            Covers.Add(new Cover { Kind = CoverKind.Mound, Mound = m });
            Touch();
        }

        /// <summary>An inert mound that stands as cover.</summary>
        public void AddInert(Vector2 centre, string name)
        {
            AddMound(new IgnisMound(this, centre, name, true, false, -1));
        }

        public void AddMimic(IgnisMimic mimic)
        {
            // Adding a mimic also adds its cover entry but does not bump Version.
            Mimics.Add(mimic);
            Covers.Add(new Cover { Kind = CoverKind.Mimic, Mimic = mimic });
        }

        public void StartRegrowth()
        {
            m_regrowAt = Now + Tuning.RegrowGap;
        }

        // --- Geometry -------------------------------------------------

        /// <summary>
        /// Shortest non-negative t along the segment at which it enters a
        /// box, or -1. Boundary kisses count.
        /// </summary>
        public static float SegmentBox(Vector2 a, Vector2 b, Rect r)
        {
            // Slab clipping: the segment is narrowed to the t range inside the x slab, then the y
            // slab, and rejected when that range empties. An example: a=(0,0), b=(10,0) and a box
            // with x 5..7 and y -1..1 give x range 0.5..0.7; dy is 0 and a.y lies inside, so the
            // result is 0.5.
            float t0 = 0f;
            float t1 = 1f;
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            // A near-zero dx means the segment is vertical, so it can only meet the box if its x
            // already lies within the box's x span.
            if (Mathf.Abs(dx) < 1e-9f)
            {
                if (a.x < r.xMin || a.x > r.xMax)
                {
                    return -1f;
                }
            }
            else
            {
                float u0 = (r.xMin - a.x) / dx;
                float u1 = (r.xMax - a.x) / dx;
                // Swapped so u0 is the entry and u1 the exit whichever way the segment runs.
                if (u0 > u1)
                {
                    float s = u0; u0 = u1; u1 = s;
                }
                t0 = Mathf.Max(t0, u0);
                t1 = Mathf.Min(t1, u1);
                if (t0 > t1)
                {
                    return -1f;
                }
            }
            if (Mathf.Abs(dy) < 1e-9f)
            {
                if (a.y < r.yMin || a.y > r.yMax)
                {
                    return -1f;
                }
            }
            else
            {
                float v0 = (r.yMin - a.y) / dy;
                float v1 = (r.yMax - a.y) / dy;
                if (v0 > v1)
                {
                    float s = v0; v0 = v1; v1 = s;
                }
                t0 = Mathf.Max(t0, v0);
                t1 = Mathf.Min(t1, v1);
                if (t0 > t1)
                {
                    return -1f;
                }
            }
            // t0 is 0 when the start point is already inside the box, so a segment starting in
            // cover reports a hit at its very start.
            return t0;
        }

        /// <summary>First *active* cover box a segment meets, with its t.</summary>
        public Cover FirstCover(Vector2 a, Vector2 b, out float t)
        {
            return FirstCover(a, b, false, out t);
        }

        /// <summary>
        /// Same query, optionally ignoring any cover whose box already holds
        /// the start point.
        /// </summary>
        public Cover FirstCover(Vector2 a, Vector2 b, bool skipAroundStart, out float t)
        {
            t = -1f;
            Cover best = null;
            // Keeps the smallest t among active covers; because the comparison is strict, an exact
            // tie keeps whichever cover comes first in the list.
            for (int i = 0; i < Covers.Count; i++)
            {
                Cover c = Covers[i];
                if (!c.Active)
                {
                    continue;
                }
                Rect r = c.Box;
                // Lets a caller whose start point sits inside a cover look past that cover instead
                // of hitting it at t 0.
                if (skipAroundStart && InBox(a, r))
                {
                    continue;
                }
                float u = SegmentBox(a, b, r);
                if (u >= 0f && (best == null || u < t))
                {
                    best = c;
                    t = u;
                }
            }
            return best;
        }

        /// <summary>Whether a point lies in a box, with a small tolerance.</summary>
        public static bool InBox(Vector2 p, Rect r)
        {
            // The 0.01 margin counts points just on or barely outside an edge as inside.
            return p.x >= r.xMin - 0.01f && p.x <= r.xMax + 0.01f
                && p.y >= r.yMin - 0.01f && p.y <= r.yMax + 0.01f;
        }

        public bool InsideCover(Vector2 p)
        {
            for (int i = 0; i < Covers.Count; i++)
            {
                Cover c = Covers[i];
                if (c.Active && InBox(p, c.Box))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How far a ray goes before it reaches the polygon edge, capped at
        /// max. Covers are not considered here.
        /// </summary>
        public static float RayToPolygon(Vector2 origin, Vector2 dir, float max)
        {
            // Each edge from poly[i] to the next vertex, wrapping to vertex 0, is tested with 2D
            // cross products. t is the distance along dir (a true length when dir is a unit
            // vector) and u the fraction along the edge. A hit needs t >= 0 and u in 0..1.
            float best = max;
            Vector2[] poly = Layout.Polygon;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 p = poly[i];
                Vector2 e = poly[(i + 1) % poly.Length] - p;
                float denom = dir.x * e.y - dir.y * e.x;
                // Edges parallel to the ray cannot be crossed and are skipped, which also avoids
                // dividing by zero.
                if (Mathf.Abs(denom) < 1e-6f)
                {
                    continue;
                }
                Vector2 w = p - origin;
                float t = (w.x * e.y - w.y * e.x) / denom;
                float u = (w.x * dir.y - w.y * dir.x) / denom;
                if (t >= 0f && u >= 0f && u <= 1f && t < best)
                {
                    best = t;
                }
            }
            // Returns max when no edge lies nearer, including an empty polygon.
            return best;
        }

        /// <summary>
        /// Heat a struck mound, tagged with the key of the fire that
        /// delivered it.
        /// </summary>
        public void FireStop(Cover c, int key)
        {
            if (c == null)
            {
                return;
            }
            // Only mounds react to fire; a heap or mimic stop absorbs the fire without effect.
            if (c.Kind == CoverKind.Mound)
            {
                c.Mound.Heat(key);
            }
        }

        /// <summary>Phase opening: everything standing already burns once.</summary>
        public void PhaseHeat()
        {
            // One shared key for the whole phase heat, so every mound is heated as part of the
            // same event.
            int key = NextKey();
            // Works on a copy so the loop is unaffected if Heat changes the Mounds list.
            IgnisMound[] all = Mounds.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                all[i].Heat(key);
            }
        }

        // --- Heap -----------------------------------------------------

        public void Rattle()
        {
            if (m_heapAnim == null)
            {
                return;
            }
            try
            {
                m_heapAnim.Play(Templates.Env["IgnisHeapRattle"]);
                // The rattle clip runs for three times its length, so a 0.5 s clip rattles for 1.5
                // s before Step restores the idle heap clip.
                m_heapRattleEnd = Now + Templates.Env.Length("IgnisHeapRattle") * 3f;
            }
            catch (Exception e)
            {
                Boss.Ctx.Log.WarnOnce("heap rattle", e);
            }
        }

        internal void OnPool(IgnisMound m)
        {
            Touch();
            IgnisNotes.Note("pool formed at " + m.Name);
            if (PoolFormed != null)
            {
                PoolFormed(m);
            }
        }

        /// <summary>The newest live, damaging pool (the tear target).</summary>
        public IgnisMound NewestLivePool()
        {
            IgnisMound best = null;
            for (int i = 0; i < Mounds.Count; i++)
            {
                IgnisMound m = Mounds[i];
                if (!m.IsLivePool)
                {
                    continue;
                }
                // Newest means the largest PoolBorn; on a tie the earlier mound in the list is
                // kept.
                if (best == null || m.PoolBorn > best.PoolBorn)
                {
                    best = m;
                }
            }
            return best;
        }

        public int StandingCount()
        {
            int n = 0;
            for (int i = 0; i < Mounds.Count; i++)
            {
                if (Mounds[i].CountsStanding)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Whether a spill point is clear to host a new cold mound: unused,
        /// clear of every active cover but the heap, clear of every pool, and
        /// with no actor in its world box.
        /// </summary>
        public bool SpillFree(int i)
        {
            if (m_spillUsed[i])
            {
                return false;
            }
            // The candidate's footprint is the standard mound box at the spill point, in
            // room-local space.
            Rect local = MoundBox(Layout.Spills[i]);
            for (int c = 0; c < Covers.Count; c++)
            {
                if (Covers[c].Kind == CoverKind.Heap)
                {
                    continue;
                }
                // Any active cover other than the heap within about 14 units blocks the spot.
                if (Covers[c].Active && Gap(local, Covers[c].Box) < 13.999f)
                {
                    return false;
                }
            }
            for (int m = 0; m < Mounds.Count; m++)
            {
                IgnisMound mound = Mounds[m];
                // Only mounds in a pool-related state are checked, since standing mounds were
                // already covered above and gone ones leave nothing behind.
                if (mound.State == IgnisMound.S.Gone || mound.State == IgnisMound.S.Standing)
                {
                    continue;
                }
                // A gap under 1 means the boxes overlap or almost touch a pool.
                if (Gap(local, mound.PoolBox) < 1f)
                {
                    return false;
                }
            }
            // Converts the footprint's centre to world space and rebuilds the box around it with
            // the local size, then asks KitGeom whether anything occupies it, filtered by a fixed
            // mask value.
            Vector3 c0 = World(local.center);
            return KitGeom.BoxFree(new Rect(c0.x - local.width * 0.5f, c0.y - local.height * 0.5f,
                local.width, local.height), 98304);
        }

        public int Spill(int n)
        {
            int done = 0;
            // Takes free spill points in index order until n mounds are placed or the points run
            // out, so low indices fill first.
            for (int i = 0; i < Layout.Spills.Length && done < n; i++)
            {
                if (!SpillFree(i))
                {
                    continue;
                }
                m_spillUsed[i] = true;
                // Cold mounds are named after their spill slot (S1, S2 and so on) and keep the
                // slot index so it can be freed later through ReleaseSpill.
                IgnisMound cold = new IgnisMound(this, Layout.Spills[i], "S" + (i + 1), false, true, i);
                AddMound(cold);
                done++;
            }
            // The cue, heap rattle and note happen once per spill call, and only when at least one
            // mound appeared.
            if (done > 0)
            {
                IgnisCues.Play("IgnisSpill", Boss.transform);
                Rattle();
                IgnisNotes.Note(done + " cold mound(s) spilled");
            }
            return done;
        }

        /// <summary>Free a spill slot for reuse.</summary>
        internal void ReleaseSpill(int index)
        {
            if (index >= 0 && index < m_spillUsed.Length)
            {
                m_spillUsed[index] = false;
            }
        }

        public void TrackPuff(GameObject puff, int key)
        {
            if (puff == null)
            {
                return;
            }
            // Stores the starting position so the first StepPuffs checks the path from spawn to
            // the next frame's position.
            m_puffs.Add(new Puff { Go = puff, Last = Local(puff.transform.position), Key = key });
        }

        public void TrackBoulder(IgnisBoulder b)
        {
            // Duplicates and null are ignored.
            if (b != null && !m_boulders.Contains(b))
            {
                m_boulders.Add(b);
            }
        }

        // --- Maintenance ------------------------------------------------

        public void Step(float dt, bool fighting)
        {
            float now = Now;
            // Runs in reverse so the loop stays valid if a mound's Step removes entries from the
            // end of the list.
            for (int i = Mounds.Count - 1; i >= 0; i--)
            {
                Mounds[i].Step(dt, now);
            }
            // Ends a pending rattle once its time passes and restores the idle heap clip.
            if (m_heapRattleEnd > 0f && now >= m_heapRattleEnd && m_heapAnim != null)
            {
                m_heapRattleEnd = -1f;
                m_heapAnim.Play(Templates.Env["IgnisHeap"]);
            }
            StepPuffs();

            // The timer resets on every tick whether or not a spill happens, so at most one cold
            // mound appears per RegrowGap and only while fighting and below RegrowBelow standing
            // mounds.
            if (fighting && now >= m_regrowAt)
            {
                m_regrowAt = now + Tuning.RegrowGap;
                if (StandingCount() < Tuning.RegrowBelow)
                {
                    Spill(1);
                }
            }
        }

        void StepPuffs()
        {
            for (int i = m_puffs.Count - 1; i >= 0; i--)
            {
                Puff p = m_puffs[i];
                // Puffs that were destroyed or deactivated elsewhere are just dropped.
                if (p.Go == null || !p.Go.activeInHierarchy)
                {
                    m_puffs.RemoveAt(i);
                    continue;
                }
                Vector2 now = Local(p.Go.transform.position);
                float t;
                // Sweeps the path travelled since the last check, so a fast puff cannot skip over
                // thin cover between frames.
                Cover c = FirstCover(p.Last, now, out t);
                if (c != null)
                {
                    FireStop(c, p.Key);
                    // t is the fraction of this frame's path, giving the exact point where the
                    // spatter appears.
                    Vector2 at = p.Last + (now - p.Last) * t;
                    IgnisFx.OneShot(Room.transform, "IgnisGoldSpatter", World(at),
                        0f, exPlane.Anchor.BotCenter);
                    // Removed from tracking before despawning, so a failure in the despawn calls
                    // still leaves the puff untracked.
                    m_puffs.RemoveAt(i);
                    try
                    {
                        p.Go.SendMessage("MsgSpawnOnDestroy", SendMessageOptions.DontRequireReceiver);
                        ExtentionsMethodsPool.Despawn(p.Go);
                    }
                    catch (Exception e)
                    {
                        Boss.Ctx.Log.WarnOnce("puff stop", e);
                    }
                    continue;
                }
                p.Last = now;
            }
            // Boulders are only pruned here once they are destroyed or deactivated.
            for (int i = m_boulders.Count - 1; i >= 0; i--)
            {
                if (m_boulders[i] == null || !m_boulders[i].gameObject.activeInHierarchy)
                {
                    m_boulders.RemoveAt(i);
                }
            }
        }

        public void StopAll()
        {
            IgnisMound[] all = Mounds.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                all[i].StopDamage();
            }
            // Also turns off regrowth until StartRegrowth is called again.
            m_regrowAt = float.MaxValue;
        }

        // --- Shared static measurements ---------------------------------

        public static Rect MoundBox(Vector2 c)
        {
            // Standard 26 by 16 mound footprint centred on c.
            return new Rect(c.x - 13f, c.y - 8f, 26f, 16f);
        }

        public static Rect PoolRect(Vector2 c)
        {
            // Pool footprint, 34 by 14, wider and flatter than the mound box.
            return new Rect(c.x - 17f, c.y - 7f, 34f, 14f);
        }

        public static float Gap(Rect a, Rect b)
        {
            // Per-axis separation, zero when the spans overlap. A box at x 0..10 and one at x
            // 14..20 with overlapping y give dx 4 and dy 0, so Gap returns 4; overlapping boxes
            // return 0.
            float dx = Mathf.Max(0f, Mathf.Max(a.xMin, b.xMin) - Mathf.Min(a.xMax, b.xMax));
            float dy = Mathf.Max(0f, Mathf.Max(a.yMin, b.yMin) - Mathf.Min(a.yMax, b.yMax));
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Fill a list with every solid cover box: heap, full mounds, and
        /// present mimics.
        /// </summary>
        public void SolidBoxes(List<Rect> into)
        {
            // The list is cleared first, so callers can reuse one list across calls.
            into.Clear();
            for (int i = 0; i < Covers.Count; i++)
            {
                Cover c = Covers[i];
                if (c.Kind == CoverKind.Heap)
                {
                    into.Add(c.Static);
                    continue;
                }
                if (c.Kind == CoverKind.Mound)
                {
                    if (c.Mound.Solid)
                    {
                        into.Add(c.Mound.Box);
                    }
                    continue;
                }
                // A mimic counts as solid only while alive and not inhabited, which differs from
                // the Active test used by FirstCover.
                if (c.Mimic != null && c.Mimic.Alive && !c.Mimic.Inhabited)
                {
                    into.Add(c.Mimic.CoverBoxLocal);
                }
            }
        }
    }
}
