/*
 * Flies a lobbed bomb from a start point to a landing point inside a room, then blows it up there.
 * Launch builds a holder object at the landing point that carries the shadow sprite and, when a
 * bomb template exists, the bomb effect. Update then advances one shared clock, m_t, through the
 * flight, a blinking wait on the ground and the blast. Finish detaches and despawns the bomb
 * before destroying the holder, and any exception in Update ends the flight the same way.
 */
using System;
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    // A lobbed bomb: a shadow grows at the mark while the bomb arcs over, then the bomb
    // blinks on the ground until it goes off.
    internal sealed class GrukkLobFlight : MonoBehaviour
    {
        private Room m_room;
        private Vector2 m_from;
        private Vector2 m_to;
        /// <summary>
        /// Seconds since launch. It keeps running after landing, so the blast and blink timings are
        /// measured from launch, not from touchdown.
        /// </summary>
        private float m_t;
        private bool m_landed;
        private GameObject m_bomb;
        private GameObject m_owner;
        private exSprite m_shadow;
        private int[] m_shadowFrames;

        public static void Launch(Room room, Vector2 fromLocal, Vector2 toLocal, GameObject owner)
        {
            GameObject go = new GameObject("GrukkLobFlight");
            go.transform.SetParent(room.transform, false);
            // The holder and the shadow sit at the landing point from the start; only the bomb
            // moves.
            go.transform.position = KitRoom.World(room, toLocal);
            GrukkLobFlight flight = go.AddComponent<GrukkLobFlight>();
            flight.m_room = room;
            flight.m_from = fromLocal;
            flight.m_to = toLocal;
            flight.m_owner = owner;
            flight.m_shadow = KitArt.CreateSprite(go.transform, Templates.Env.Sheet, "GrukkBombShadow", 0, KitRoom.World(room, toLocal), exPlane.Anchor.MidCenter, false, 0f);
            flight.m_shadowFrames = Templates.Env.Sheet.Frames("GrukkBombShadow");
            Vector3 p = flight.m_shadow.transform.position;
            flight.m_shadow.transform.position = new Vector3(p.x, p.y, Tuning.ZShadow);
            if (Templates.LobBomb != null)
            {
                flight.m_bomb = KitFx.SpawnFx(Templates.LobBomb, KitRoom.World(room, fromLocal), 0f);
                if (flight.m_bomb != null) flight.m_bomb.transform.SetParent(go.transform, true);
            }
            Fx.Avoid(room, toLocal, 1.2f, owner);
        }

        private void Update()
        {
            try
            {
                m_t += Time.deltaTime;
                if (!m_landed)
                {
                    float k = Mathf.Clamp01(m_t / Tuning.LobFlight);
                    // Straight-line position plus a parabolic lift that is zero at both ends and
                    // peaks at 36 units when k is 0.5 (144 × 0.25).
                    Vector2 at = Vector2.Lerp(m_from, m_to, k) + new Vector2(0f, 144f * k * (1f - k));
                    if (m_bomb != null)
                    {
                        Vector3 origin = m_room.transform.position;
                        m_bomb.transform.position = new Vector3(origin.x + at.x, origin.y + at.y, m_bomb.transform.position.z);
                    }
                    // Shadow frames advance with flight progress. With 4 frames, k = 0.6 gives
                    // frame 2, and k = 1 gives 4, which is clamped to 3.
                    int frame = Mathf.Min(m_shadowFrames.Length - 1, (int)(k * m_shadowFrames.Length));
                    if (m_shadow.index != m_shadowFrames[frame])
                        m_shadow.SetSprite(m_shadow.atlas, m_shadowFrames[frame], false);
                    if (k >= 1f)
                    {
                        m_landed = true;
                        Sfx.Play("GrukkBombLand", transform);
                    }
                }
                else if (m_t >= 1.2f)
                {
                    Fx.SpawnOwned(Templates.BombBlastFx, KitRoom.World(m_room, m_to), 0f, m_owner, Templates.BombBlastScale, null);
                    Sfx.Play("GrukkBombBlast", transform);
                    Finish();
                }
                else if (m_bomb != null)
                {
                    // Toggles visibility every 0.05 s of time on the ground.
                    bool shown = (int)((m_t - Tuning.LobFlight) * 20f) % 2 == 0;
                    foreach (exSprite s in m_bomb.GetComponentsInChildren<exSprite>())
                        s.enabled = shown;
                }
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("grukk lob", e);
                Finish();
            }
        }

        private void Finish()
        {
            if (m_bomb != null)
            {
                // The bomb is detached first so it goes to Fx.Despawn instead of being destroyed
                // along with the holder.
                m_bomb.transform.SetParent(null, true);
                Fx.Despawn(m_bomb);
                m_bomb = null;
            }
            Destroy(gameObject);
        }
    }
}
