using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Arena helpers: room-local coordinates, walls and prop rects, hiding visuals in fogged rooms, and
    /// tracking when an arena room's pathfinder needs a rebuild.
    /// </summary>
    public static class KitRoom
    {
        /// <summary>
        /// The value means the pathfinder needs a rebuild; only rooms present as keys are treated
        /// as arenas.
        /// </summary>
        private static readonly Dictionary<int, bool> s_dirty = new Dictionary<int, bool>();

        /// <summary>Tracks the room as an arena: its next pathfinder rebuild runs.</summary>
        public static void RegisterArena(Room room)
        {
            if (room != null)
            {
                s_dirty[room.GetInstanceID()] = true;
            }
        }

        public static void UnregisterArena(Room room)
        {
            if (room != null)
            {
                s_dirty.Remove(room.GetInstanceID());
            }
        }

        /// <summary>
        /// Call after changing an arena's walls by hand: its next pathfinder rebuild is then not skipped.
        /// </summary>
        public static void MarkPathfinderDirty(Room room)
        {
            // Rooms that are not arenas are ignored, so a wall added to an ordinary room never
            // starts tracking it.
            if (room != null && s_dirty.ContainsKey(room.GetInstanceID()))
            {
                s_dirty[room.GetInstanceID()] = true;
            }
        }

        /// <summary>
        /// An arena room whose walls have not changed keeps its pathfinder, unless it has none yet.
        /// </summary>
        internal static bool SkipRebuild(Room room)
        {
            bool dirty;
            if (room == null || !s_dirty.TryGetValue(room.GetInstanceID(), out dirty))
            {
                return false;
            }
            // A clean arena still rebuilds when it has no pathfinder yet; otherwise the flag is
            // cleared and this rebuild goes ahead.
            if (!dirty && room.GetPathfinder() != null)
            {
                return true;
            }
            s_dirty[room.GetInstanceID()] = false;
            return false;
        }

        /// <summary>
        /// Only x and y are used, and z is dropped; World always returns z = 0.
        /// </summary>
        public static Vector2 Local(Room room, Vector3 world)
        {
            Vector3 o = room.transform.position;
            return new Vector2(world.x - o.x, world.y - o.y);
        }

        public static Vector3 World(Room room, Vector2 local)
        {
            Vector3 o = room.transform.position;
            return new Vector3(o.x + local.x, o.y + local.y, 0f);
        }

        /// <summary>
        /// A wall on the given layer with its own BoxCollider, parented to the room. propRect also adds the
        /// wall's rect to the room's prop rects.
        /// </summary>
        public static GameObject AddWall(Room room, Rect local, string name, int layer = Layers.Wall, bool propRect = true)
        {
            if (room == null)
            {
                throw new ArgumentNullException("room");
            }
            if (local.width <= 0f || local.height <= 0f)
            {
                throw new ArgumentException("wall " + name + " has no area");
            }
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(room.transform, false);
            // local.center is room-local, so it is converted to world space; the local position
            // follows from the parent.
            go.transform.position = World(room, local.center);
            var box = go.AddComponent<BoxCollider>();
            // The depth of 50 makes the collider catch physics queries whatever z they use.
            box.size = new Vector3(local.width, local.height, 50f);
            if (propRect)
            {
                AddPropRect(room, local);
            }
            MarkPathfinderDirty(room);
            return go;
        }

        public static void SetSolid(GameObject wall, bool solid)
        {
            if (wall == null)
            {
                return;
            }
            wall.SetActive(solid);
            // The room is searched for from the wall's parent, so a wall with no parent marks
            // nothing dirty.
            MarkPathfinderDirty(wall.transform.parent != null ? wall.transform.parent.GetComponentInParent<Room>() : null);
        }

        /// <summary>
        /// Adds the room-local rect to the room's prop rects, converted to world space.
        /// </summary>
        public static void AddPropRect(Room room, Rect local)
        {
            // A Rect's min is its bottom-left corner in world terms, and the width and height
            // carry over unchanged because rooms are not scaled here.
            Vector3 p = World(room, local.min);
            room.AddPropRect(new Rect(p.x, p.y, local.width, local.height));
        }

        /// <summary>
        /// Disables every exSprite in the tree when the room is on the fog layer (hidden).
        /// Call right after the visuals join the room.
        /// </summary>
        public static void MatchHidden(Room room, GameObject go)
        {
            // Layer 12 is taken here as the room's hidden or fogged layer; every other layer
            // leaves the sprites as they are.
            if (room == null || go == null || room.gameObject.layer != 12)
            {
                return;
            }
            // true includes inactive children, so sprites that activate later also stay hidden.
            foreach (var s in go.GetComponentsInChildren<exSprite>(true))
            {
                s.enabled = false;
            }
        }

        /// <summary>
        /// A band of ys (low, high), relative to the room's position, from the room's camera bounds
        /// and the camera's aspect; a fixed band when there is no usable camera.
        /// </summary>
        public static Vector2 GhostBand(Room room)
        {
            try
            {
                CameraMain cm = SystemLevel.GetCamera();
                Camera cam = cm != null ? cm.GetComponent<Camera>() : null;
                if (room != null && cam != null && cam.aspect > 0.01f)
                {
                    Rect b = room.m_cameraBounds;
                    // The half-height covers the wider of the bounds' width, fitted to the aspect,
                    // or their height; for example, bounds 40 by 20 at aspect 2 give max(10, 10) =
                    // 10.
                    float half = Mathf.Max(b.width * 0.5f / cam.aspect, b.height * 0.5f);
                    float cy = b.center.y;
                    float low = cy - half;
                    // The band runs from 0.18 to 1.64 half-heights above the bottom; with a
                    // half-height of 10 and cy = 0, it is (-8.2, 6.4).
                    return new Vector2(low + 0.18f * half, low + 1.64f * half);
                }
            }
            catch (Exception e)
            {
                Kit.Log.WarnOnce("ghost band", e);
            }
            return new Vector2(-55.9f, 74.8f);
        }

        /// <summary>World y of the top edge of the room's camera bounds.</summary>
        public static float CameraTopWorld(Room room)
        {
            return room.transform.position.y + room.m_cameraBounds.yMax;
        }

        /// <summary>True when the room holds the point, by the game's own test.</summary>
        public static bool Inside(Room room, Vector2 world)
        {
            return room != null && room.IsPointInRoom(world);
        }

        /// <summary>
        /// Waits until nothing overlaps the rect or the timeout runs out; the timer pauses with the game.
        /// Whatever still overlaps is then pushed out, and onClear runs once.
        /// </summary>
        public static IEnumerator WaitUntilClear(Rect worldRect, float timeout, Action onClear)
        {
            float t = 0f;
            // The check is SystemTime.Paused OR (not free AND t < timeout). While paused it keeps
            // waiting even past the timeout.
            while (SystemTime.Paused || !KitGeom.BoxFree(worldRect, Layers.BodiesMask) && t < timeout)
            {
                yield return null;
                if (!SystemTime.Paused)
                {
                    t += Time.deltaTime;
                }
            }
            try
            {
                if (!KitGeom.BoxFree(worldRect, Layers.BodiesMask))
                {
                    PushOut(worldRect);     // a timeout never strands the player inside the wall
                }
            }
            catch (Exception e)
            {
                Kit.Log.WarnOnce("wait until clear push", e);   // the clear itself must still run
            }
            if (onClear != null)
            {
                onClear();
            }
        }

        private static void PushOut(Rect r)
        {
            Vector3 center = new Vector3(r.center.x, r.center.y, 0f);
            Vector3 half = new Vector3(r.width * 0.5f + 1f, r.height * 0.5f + 1f, 30f);
            var seen = new HashSet<int>();
            foreach (var col in Physics.OverlapBox(center, half, Quaternion.identity,
                Layers.BodiesMask, QueryTriggerInteraction.Ignore))
            {
                // Uses the rigidbody's transform, or the root when there is none, so a body with
                // several colliders is pushed once.
                Transform t = col.attachedRigidbody != null ? col.attachedRigidbody.transform : col.transform.root;
                if (!seen.Add(t.GetInstanceID()))
                {
                    continue;
                }
                Vector3 p = t.position;
                // Distances are to each side of the rect grown by 2; the object goes to the
                // nearest side. For a rect x 0..10 with p.x = 3, left = 5 and right = 9, so it
                // moves to x = -2.
                float left = p.x - (r.xMin - 2f), right = r.xMax + 2f - p.x;
                float bottom = p.y - (r.yMin - 2f), top = r.yMax + 2f - p.y;
                float m = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
                if (m == left) p.x = r.xMin - 2f;
                else if (m == right) p.x = r.xMax + 2f;
                else if (m == bottom) p.y = r.yMin - 2f;
                else p.y = r.yMax + 2f;
                t.position = p;
            }
        }
    }
}
