/*
 * Lane tracks one straight channel in room coordinates and runs its flood wave, while WhisperMark
 * tracks marks lying in the room and pops them. A Lane turns its angle into a unit direction Dir
 * and a perpendicular Across, and uses both to test points and to place flood tiles. Flood lays
 * hidden tiles along the lane, then each Tick call moves every tile through its stages. WetAt
 * works out arrival times with the same formula as Tick, so gameplay wetness matches what is shown
 * on screen. All WhisperMark instances share one static list; a mark pops when the Hero touches it
 * or when it comes near a clean sign.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ex2D;
using UnityEngine;
using BossKit;

namespace CthulhuBoss;

internal sealed class Lane
{
    private readonly Temple m_temple;
    public readonly int Index;
    public readonly Vector2 Origin;
    public readonly float Angle;
    /// <summary>
    /// Unit vector for Angle in degrees; for example, 0 gives (1,0) and 90 gives (0,1).
    /// </summary>
    public readonly Vector2 Dir;
    /// <summary>
    /// Dir turned +90°: for angle 0 this is (0,1), so across is positive on the left of the flow.
    /// </summary>
    public readonly Vector2 Across;
    private readonly string m_gutter;
    private readonly Vector2 m_gutterCentre;
    private exSprite m_glow;
    private bool m_flooding;
    /// <summary>
    /// Start time of the current wave; Flood overwrites it before WetAt or Tick act on it, because
    /// both check m_flooding or the tile list first.
    /// </summary>
    private float m_t0 = -100f;
    private readonly List<Tile> m_tiles = new List<Tile>();
    public bool Flooding => m_flooding;

    /// <summary>
    /// Stage 0 is hidden and waiting for the front, 1 plays the flood-in clip, 2 loops, and 3
    /// drains until DrainEnd; S is the tile's distance along the lane.
    /// </summary>
    private sealed class Tile
    {
        public exSprite Spr;
        public float S;
        public int Stage;
        public float DrainEnd;
    }

    public Lane(Temple temple, int index, Vector2 origin, float angle,
                string gutter, Vector2 gutterCentre)
    {
        m_temple = temple;
        Index = index;
        Origin = origin;
        Angle = angle;
        float r = angle * Mathf.Deg2Rad;
        Dir = new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        Across = new Vector2(-Dir.y, Dir.x);
        m_gutter = gutter;
        m_gutterCentre = gutterCentre;
    }

    /// <summary>
    /// The glow sits 0.01 nearer the front than the idle gutter and starts hidden; SetGlow does
    /// nothing until this has created m_glow.
    /// </summary>
    public void BuildDecals()
    {
        m_temple.MakeDecal(m_gutter + "_idle", m_gutterCentre, exPlane.Anchor.MidCenter, Tuning.ZGutter);
        m_glow = m_temple.MakeDecal(m_gutter + "_glow", m_gutterCentre, exPlane.Anchor.MidCenter,
                                    Tuning.ZGutter - 0.01f);
        Decals.Play(m_glow, m_temple.Clip(m_gutter + "_glow"));
        m_glow.gameObject.SetActive(false);
    }

    public void SetGlow(bool on)
    {
        // Acts only when the state changes, so calling it every frame does not restart the glow
        // clip.
        if (m_glow != null && m_glow.gameObject.activeSelf != on)
        {
            m_glow.gameObject.SetActive(on);
            if (on) Decals.Play(m_glow, m_temple.Clip(m_gutter + "_glow"));
        }
    }

    /// <summary>Is a room point on this lane's channel (long enough, between the rails, clear of the
    /// pool box)?</summary>
    public bool Contains(Vector2 p)
    {
        // Projects the offset onto the lane axes: with Origin (0,0) and angle 0, the point
        // (100,20) has along 100 but across 20, which is over the half width of 18, so the result
        // is false.
        Vector2 d = p - Origin;
        float along = Vector2.Dot(d, Dir);
        float across = Vector2.Dot(d, Across);
        return along >= 0f && along <= Tuning.LaneLength && Mathf.Abs(across) <= Tuning.LaneWidth * 0.5f
            && !Temple.InPoolBox(p);
    }

    public bool WetAt(Vector2 p, float now)
    {
        if (!m_flooding || !Contains(p)) return false;
        float along = Vector2.Dot(p - Origin, Dir);
        // The front reaches distance along at speed FloodFront: with m_t0 10 and along 80, arrive
        // is 10.5 and the point stays wet until 17.5.
        float arrive = m_t0 + along / Tuning.FloodFront;
        return now >= arrive && now < arrive + Tuning.FloodWet;
    }

    public void Flood(float now)
    {
        Drain(now);                     // a fresh slam reads as a fresh wave
        m_flooding = true;
        m_t0 = now;
        // The tile centres run from s = 6 up to 144 in steps of 12, so s = 6, 18 … 138 gives 12
        // stations with two tiles each, before any are skipped.
        for (float s = Tuning.FloodTileStep * 0.5f; s <= Tuning.LaneLength - 6f + 0.01f;
             s += Tuning.FloodTileStep)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                Vector2 c = Origin + Dir * s + Across * (side * Tuning.FloodTileAcross);
                // Tiles inside the pool box, or whose world position falls outside the arena, are
                // skipped, so a lane can end up with fewer than 24 tiles.
                if (Temple.InPoolBox(c)) continue;
                if (!BossKit.KitRoom.Inside(m_temple.God.Arena,
                        (Vector2)m_temple.God.World(c))) continue;
                exSprite tile = m_temple.MakeDecal("DrownedFloodIn", c, exPlane.Anchor.MidCenter, Tuning.ZFlood);
                // Created hidden; Tick shows each tile only once the front reaches its S.
                tile.gameObject.SetActive(false);
                m_tiles.Add(new Tile { Spr = tile, S = s });
            }
        }
        DrownedCues.Play(DrownedCues.Flood, m_temple.God.Arena.transform);
        KitSelfTest.Note("lane " + Index + " flooded");
    }

    public void Drain(float now)
    {
        foreach (Tile t in m_tiles)
        {
            if (t.Spr == null) continue;
            // A tile still at stage 0 was never shown, so it is destroyed at once; tiles at stage
            // 1 or 2 play the drain clip; a tile already at stage 3 keeps its DrainEnd.
            if (t.Stage == 0) { Decals.Kill(t.Spr); t.Spr = null; }
            else if (t.Stage != 3)
            {
                t.Stage = 3;
                Decals.Play(t.Spr, m_temple.Clip("DrownedFloodDrain"));
                t.DrainEnd = now + m_temple.Clip("DrownedFloodDrain").length;
            }
        }
        m_flooding = false;
    }

    public void Tick(float now)
    {
        float creep = Tuning.LaneLength / Tuning.FloodFront;
        // Walks backwards so RemoveAt does not skip the next tile.
        for (int i = m_tiles.Count - 1; i >= 0; i--)
        {
            Tile t = m_tiles[i];
            if (t.Spr == null) { m_tiles.RemoveAt(i); continue; }
            float arrive = m_t0 + t.S / Tuning.FloodFront;
            switch (t.Stage)
            {
                case 0:
                    if (now >= arrive)
                    {
                        t.Stage = 1;
                        t.Spr.gameObject.SetActive(true);
                        Decals.Play(t.Spr, m_temple.Clip("DrownedFloodIn"));
                    }
                    break;
                case 1:
                    // Both checks can pass in the same tick; the wet-time check runs last, so
                    // draining wins over looping.
                    if (!Decals.Playing(t.Spr))
                    {
                        t.Stage = 2;
                        Decals.Play(t.Spr, m_temple.Clip("DrownedFloodLoop"));
                    }
                    if (now >= arrive + Tuning.FloodWet)
                    {
                        t.Stage = 3;
                        Decals.Play(t.Spr, m_temple.Clip("DrownedFloodDrain"));
                        t.DrainEnd = now + m_temple.Clip("DrownedFloodDrain").length;
                    }
                    break;
                case 2:
                    if (now >= arrive + Tuning.FloodWet)
                    {
                        t.Stage = 3;
                        Decals.Play(t.Spr, m_temple.Clip("DrownedFloodDrain"));
                        t.DrainEnd = now + m_temple.Clip("DrownedFloodDrain").length;
                    }
                    break;
                case 3:
                    if (now >= t.DrainEnd) { Decals.Kill(t.Spr); t.Spr = null; m_tiles.RemoveAt(i); }
                    break;
            }
        }
        // The far end of the lane is reached after 150/160 = 0.9375 s and stays wet 7 s, so
        // flooding ends 7.9375 s after m_t0.
        float gush = creep + Tuning.FloodWet;
        if (m_flooding && now >= m_t0 + gush) m_flooding = false;
    }
}

/// <summary>A whisper mark resting in the room: it pops when it touches the Hero, or fouls a standing
/// sign it lies close to. No timeout.</summary>
public sealed class WhisperMark : MonoBehaviour
{
    /// <summary>
    /// Shared by every mark; entries are added on enable and removed on disable.
    /// </summary>
    private static readonly List<WhisperMark> s_live = new List<WhisperMark>();
    private bool m_done;

    private void OnEnable()
    {
        // Resets the flag so a mark that is enabled again can pop again.
        m_done = false;
        if (!s_live.Contains(this)) s_live.Add(this);
    }
    private void OnDisable() { s_live.Remove(this); }

    /// <summary>Pops every live mark (and nothing else — no whisper reaction, no foul).</summary>
    internal static void PopAll(DrownedGod god)
    {
        if (god == null) return;
        // Loops over a copy, so changes to s_live made during Pop cannot break the loop.
        foreach (WhisperMark w in s_live.ToArray())
            try
            {
                if (w != null && !w.m_done && w.gameObject.activeInHierarchy) w.Pop(god);
            }
            catch (System.Exception e) { Plugin.Ctx.Log.WarnOnce("whisper pop all", e); }
        // Drops destroyed or already-popped entries that may still be listed.
        s_live.RemoveAll(delegate (WhisperMark w) { return w == null || w.m_done; });
    }

    private void MsgOnAttackContact(DamageInfo d)
    {
        if (m_done || d == null) return;
        try
        {
            DrownedGod god = DrownedGod.Active;
            GameObject go = SystemLevel.GetHeroObject();
            // Reacts only when the Hero's object is the victim; other contacts leave the mark in
            // place.
            if (god == null || go == null || d.m_victim != go) return;
            god.WhisperOnHero();
            Pop(god);
        }
        catch (System.Exception e) { Plugin.Ctx.Log.WarnOnce("whisper contact", e); }
    }

    private void Update()
    {
        if (m_done) return;
        try
        {
            DrownedGod god = DrownedGod.Active;
            // Marks stay put while the god is not fighting, rearing, or over.
            if (god == null || god.Temple == null || !god.Fighting || god.Current == DrownedGod.Mode.Rearing
                || god.Current == DrownedGod.Mode.Over) return;
            Vector2 p = god.RoomLocal(transform.position);
            foreach (ElderSign sign in god.Temple.Signs)
            {
                if (sign == null || sign.State != ElderSign.Kind.Clean) continue;
                // Squared compare against 8² = 64, which avoids a square root; only the first
                // clean sign in range is fouled.
                if ((p - sign.Centre).sqrMagnitude <= Tuning.WhisperFoulR * Tuning.WhisperFoulR)
                {
                    sign.Foul(god.Now);
                    Pop(god);
                    return;
                }
            }
        }
        catch (System.Exception e) { Plugin.Ctx.Log.WarnOnce("whisper sign", e); }
    }

    private void Pop(DrownedGod god)
    {
        // Set first, so Update, contact and PopAll all ignore this mark from now on.
        m_done = true;
        god.SpawnWhisperPop(god.RoomLocal(transform.position));
        ExtentionsMethodsPool.Despawn(gameObject);
    }
}
