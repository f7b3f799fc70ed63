/*
 * Drives two thrown props in room-local coordinates. GrukkThrown takes an existing effect object
 * and moves it along a straight line that stops short of the arena edge, in legs timed by one
 * clock that resets at each leg; it sets Done when it despawns. GrukkHook builds its own object at
 * a pulley and steps forward each frame, stopping at walls, snapping on the hero or latching onto
 * the boss. It then draws its head and a chain of rope sprites back to the pulley.
 */
using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    // The crown or sceptre thrown along a line until it nears an edge. The sceptre stays
    // where it lands; the crown pauses, flashes its damage effect and flies back to its owner.
    internal sealed class GrukkThrown : MonoBehaviour
    {
        private Room m_room;
        private Vector2 m_from;
        private Vector2 m_end;
        private Func<Vector2> m_home;
        private bool m_crown;
        private float m_t;
        private float m_out;
        /// <summary>
        /// 0 is outbound, 1 is the pause at the end point, and 2 is the crown returning home.
        /// </summary>
        private int m_leg;
        private bool m_landSound;

        public bool Done { get; private set; }

        public static GrukkThrown Launch(Room room, GameObject fx, Vector2 fromLocal, Vector2 aimLocal, bool crown, Func<Vector2> home)
        {
            if (fx == null) return null;
            // An fx object launched again reuses its component, which is why every piece of state
            // is reset below.
            GrukkThrown thrown = fx.GetComponent<GrukkThrown>() ?? fx.AddComponent<GrukkThrown>();
            thrown.m_room = room;
            thrown.m_from = fromLocal;
            thrown.m_crown = crown;
            thrown.m_home = home;
            Vector2 dir = aimLocal - fromLocal;
            // An aim point on top of the start point gives no direction, so the throw falls back
            // to the right.
            if (dir.sqrMagnitude < 0.01f) dir = Vector2.right;
            dir.Normalize();
            float reach = Tuning.ThrowRange;
            // Walks the line in 1-unit steps and stops one unit before the first point closer to
            // the edge than ThrowInset. If that point is at d = 37, reach is 36; if the start
            // itself is too close, reach is 0 and the outbound leg ends on its first frame.
            for (float d = 0f; d <= Tuning.ThrowRange; d++)
            {
                if (ArenaPoly.EdgeDist(fromLocal + dir * d) < Tuning.ThrowInset)
                {
                    reach = Mathf.Max(0f, d - 1f);
                    break;
                }
            }
            thrown.m_end = fromLocal + dir * reach;
            thrown.m_out = reach / Tuning.ThrowSpeed;
            thrown.m_t = 0f;
            thrown.m_leg = 0;
            thrown.m_landSound = false;
            thrown.Done = false;
            return thrown;
        }

        private void Update()
        {
            if (m_room == null) return;
            try
            {
                m_t += Time.deltaTime;
                Vector2 at;
                if (m_leg == 0)
                {
                    float k = m_out > 0f ? Mathf.Clamp01(m_t / m_out) : 1f;
                    at = Vector2.Lerp(m_from, m_end, k);
                    // Min makes short throws still play the landing sound before their outbound
                    // leg ends.
                    if (!m_crown && !m_landSound && m_t >= Mathf.Min(Tuning.ScepterLandDelay, m_out))
                    {
                        m_landSound = true;
                        Sfx.Play("GrukkScepterLand", transform);
                    }
                    if (k >= 1f)
                    {
                        m_leg = 1;
                        m_t = 0f;
                    }
                }
                else if (m_leg == 1)
                {
                    at = m_end;
                    // The prop is held at the end for 0.2 s. The sceptre then plays its landing
                    // sound if it has not yet and despawns, while the crown moves on to the return
                    // leg.
                    if (m_t >= 0.2f)
                    {
                        if (!m_crown)
                        {
                            if (!m_landSound) Sfx.Play("GrukkScepterLand", transform);
                            Done = true;
                            Fx.Despawn(gameObject);
                            return;
                        }
                        m_leg = 2;
                        m_t = 0f;
                        DamageEffect effect = GetComponent<DamageEffect>();
                        if (effect != null)
                        {
                            effect.AnimDamageOff();
                            effect.AnimDamageOn();
                        }
                    }
                }
                else
                {
                    // Home is read every frame, so the crown follows a moving owner; without a
                    // home callback it returns to the throw's start. The return time is recomputed
                    // each frame from the end-to-home distance at ThrowSpeed, so if home moves
                    // away, k can fall back.
                    Vector2 home = m_home != null ? m_home() : m_from;
                    float back = (home - m_end).magnitude / Tuning.ThrowSpeed;
                    float k = back > 0f ? Mathf.Clamp01(m_t / back) : 1f;
                    at = Vector2.Lerp(m_end, home, k);
                    if (k >= 1f)
                    {
                        Done = true;
                        Fx.Despawn(gameObject);
                        return;
                    }
                }
                Vector3 origin = m_room.transform.position;
                transform.position = new Vector3(origin.x + at.x, origin.y + at.y, transform.position.z);
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("grukk throw", e);
                // On any error the prop is marked Done and despawned, so code waiting on Done
                // still sees it finish.
                Done = true;
                Fx.Despawn(gameObject);
            }
        }
    }

    // The hook shot from a pulley: it travels until it hits a wall, snaps on the hero, or
    // catches the boss, whom it then follows while he is towed. A rope of sprites trails it.
    internal sealed class GrukkHook : MonoBehaviour
    {
        private GrukkBoss m_boss;
        private Room m_room;
        private Vector2 m_dir;
        private Vector2 m_pos;
        private Vector2 m_pulley;
        private float m_travel;
        /// <summary>
        /// Seconds left before the hook is destroyed after a snap or a wall stop. While it runs,
        /// Update does nothing else, so the hook stays where it stopped.
        /// </summary>
        private float m_fall;
        private bool m_caught;
        private exSprite m_hook;

        public bool Caught
        {
            get { return m_caught; }
        }

        public static GrukkHook Launch(GrukkBoss boss, Room room, Vector2 pulley, Vector2 dir)
        {
            GameObject go = new GameObject("GrukkHook");
            go.transform.SetParent(room.transform, false);
            go.transform.position = KitRoom.World(room, pulley);
            GrukkHook hook = go.AddComponent<GrukkHook>();
            hook.m_boss = boss;
            hook.m_room = room;
            hook.m_pulley = pulley;
            hook.m_pos = pulley;
            hook.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            hook.m_hook = KitArt.CreateSprite(go.transform, Templates.Env.Sheet, "GrukkHook", 0, KitRoom.World(room, pulley), exPlane.Anchor.MidCenter, false, 0f);
            Sfx.Play("GrukkHookThrow", go.transform);
            return hook;
        }

        public void Release()
        {
            Destroy(gameObject);
        }

        private void Update()
        {
            try
            {
                if (m_boss == null || m_room == null)
                {
                    Destroy(gameObject);
                    return;
                }
                if (m_fall > 0f)
                {
                    m_fall -= Time.deltaTime;
                    if (m_fall <= 0f) Destroy(gameObject);
                    return;
                }
                if (m_caught)
                {
                    // Once caught, the hook rides 10 units above the boss, the same point used for
                    // the catch test, and goes away when the tow ends.
                    m_pos = m_boss.KingLocal + new Vector2(0f, 10f);
                    if (!m_boss.TowActive)
                    {
                        Destroy(gameObject);
                        return;
                    }
                }
                else
                {
                    float step = Tuning.HookSpeed * Time.deltaTime;
                    Vector2 from = m_pos;
                    float moved = WallStop(from, m_dir, step);
                    bool hitWall = moved < step;
                    Vector2 to = from + m_dir * moved;
                    m_travel += moved;
                    m_pos = to;
                    Vector2 hero;
                    // Hero and boss are tested against the whole segment moved this frame, so a
                    // fast hook cannot skip past them. The hero test comes first, so a snap wins
                    // over a catch in the same step.
                    if (m_boss.HeroLocal(out hero) && ArenaPoly.SegDist(hero + new Vector2(0f, 8f), from, to) <= Tuning.HookSnap)
                    {
                        Sfx.Play("GrukkHookSnap", transform);
                        KitSelfTest.Note("gallows: hook snapped on the hero");
                        m_fall = 0.25f;
                        return;
                    }
                    if (m_boss.CanBeHooked && ArenaPoly.SegDist(m_boss.KingLocal + new Vector2(0f, 10f), from, to) <= Tuning.HookCatch)
                    {
                        m_caught = true;
                        Sfx.Play("GrukkHookCatch", transform);
                        m_boss.OnHookCatch(this);
                    }
                    else
                    {
                        if (hitWall)
                        {
                            Draw();
                            m_fall = 0.25f;
                            return;
                        }
                        // A hook that runs its full range without touching anything is removed at
                        // once, with no fall time.
                        if (m_travel >= Tuning.HookRange)
                        {
                            Destroy(gameObject);
                            return;
                        }
                    }
                }
                Draw();
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("grukk hook", e);
                Destroy(gameObject);
            }
        }

        // how far along dir the hook may move this step before it comes within reach of a wall
        internal static float WallStop(Vector2 from, Vector2 dir, float step)
        {
            // Only the end of the step is checked first. If it is too close to a wall, the step is
            // walked in 0.5 increments and the last clear distance is returned. With step 3 and
            // the first close point at 1.5, the result is 1.0; if 0.5 is already close, it is 0.
            if (ArenaPoly.EdgeDist(from + dir * step) >= Tuning.HookWallInset) return step;
            float free = 0f;
            for (float d = 0.5f; d < step; d += 0.5f)
            {
                if (ArenaPoly.EdgeDist(from + dir * d) < Tuning.HookWallInset) break;
                free = d;
            }
            return free;
        }

        private void Draw()
        {
            Vector3 origin = m_room.transform.position;
            m_hook.transform.position = new Vector3(Mathf.Round(origin.x + m_pos.x), Mathf.Round(origin.y + m_pos.y), -6f);
            Vector2 span = m_pos - m_pulley;
            float length = span.magnitude;
            m_hook.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
            // One link per 4 units of rope, so an 18-unit span gives 4 links.
            int links = Mathf.Max(0, Mathf.FloorToInt(length / 4f));
            // Links are only ever added. Surplus ones are hidden instead of destroyed, and as
            // children of the hook they go with it.
            while (m_line.Count < links)
                m_line.Add(KitArt.CreateSprite(transform, Templates.Env.Sheet, "GrukkLifeline", 0, KitRoom.World(m_room, m_pulley), exPlane.Anchor.MidCenter, false, 0f));
            for (int i = 0; i < m_line.Count; i++)
            {
                bool shown = i < links;
                if (m_line[i].gameObject.activeSelf != shown) m_line[i].gameObject.SetActive(shown);
                if (shown)
                {
                    // Link i sits at (i + 0.5) × 4 units from the pulley, so links centre at 2, 6,
                    // 10 and so on. The Max guards the division when the span is zero.
                    Vector2 p = m_pulley + span * ((i + 0.5f) * 4f / Mathf.Max(length, 0.001f));
                    m_line[i].transform.position = new Vector3(Mathf.Round(origin.x + p.x), Mathf.Round(origin.y + p.y), -6f);
                }
            }
        }

        private readonly List<exSprite> m_line = new List<exSprite>();
    }
}
