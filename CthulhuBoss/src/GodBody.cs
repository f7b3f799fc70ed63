#nullable disable
using System;
using UnityEngine;
using BossKit;

namespace CthulhuBoss;

/// The god himself. Everything that touches the body lives here.
internal sealed class GodBody
{
    readonly Player m_player;
    readonly ClipLibrary m_lib;
    readonly Transform m_hitZone;
    readonly Component m_hitZoneComp;

    public readonly KitBody Body;

    bool m_zoneFixedX;
    float m_zoneWorldX;

    /// The invisible hit box: its size and its offset from his pivot.
    Vector3 m_zoneSize = new Vector3(  40f, 20f, 64f);
    Vector3 m_zoneOff  = new Vector3(   0f, -8f, -8f);

    readonly Collider m_zoneCollider;

    readonly PlayerMovement m_move;
    bool m_flipLocked;

    /// Warned once, the first time this body's pivot leaves y 44.
    bool m_warnedY;

    public GodBody(KitBody body, ClipLibrary lib)
    {
        this.Body      = body;
        this.m_player  = body.Player;
        this.m_lib     = lib;

        m_hitZone = body.transform.Find("HitZone");
        if (m_hitZone == null)
            throw new InvalidOperationException("the god's body has no HitZone child");
        m_hitZoneComp = m_hitZone.GetComponent<HitZone>();
        m_zoneCollider = m_hitZone.GetComponent<Collider>();
        if (m_zoneCollider == null)
            throw new InvalidOperationException("the god's HitZone child has no collider");
        m_move = body.GetComponent<PlayerMovement>();
    }

    /// The body may be destroyed (scene unload, death); the entries that drive it are
    /// gated on this.
    public bool Alive
    {
        get { return Body != null && Body.Alive; }
    }

    public Vector3 WorldPos
    {
        get { return Body.transform.position; }
    }

    public Transform Transform
    {
        get { return Body.transform; }
    }

    /// Play one of his clips as a held pose.
    public void Act(string clip, AudioCue cue = null)
    {
        if (!Alive) return;
        Body.Brain.Stop();
        m_player.StartStatusAnimation(m_lib[clip]);
        if (Body.HoldVulnerable) Body.SetVulnerable(true);
        if (cue != null) DrownedCues.Play(cue, Body.transform);
    }

    /// Give the body back.
    public void Release()
    {
        if (!Alive) return;
        Body.EndAction();
        if (Body.HoldVulnerable) Body.SetVulnerable(true);
    }

    /// May he be chosen for a strike? Not mid-pose and not dead.
    public bool Free
    {
        get
        {
            if (!Alive) return false;
            var s = m_player.GetState();
            return s == Player.ePlayerState.Idle || s == Player.ePlayerState.Running;
        }
    }

    /// <summary>
    /// Differences of 0.5 or less leave his facing as it is, so a target nearly straight above him
    /// doesn't make him flicker left and right.
    /// </summary>
    public void Face(float dx)
    {
        if (Alive && Mathf.Abs(dx) > 0.5f)
            Body.Brain.Face(new Vector2(Mathf.Sign(dx), 0f));
    }

    public void Drift(float godLocalX, float targetLocalX)
    {
        if (!Alive) return;
        // The target is clamped to ±48 from the room centre, one inside the ±49 that KeepOnTrack
        // enforces, so he never walks into the clamp. Within 2 of the target he stands still
        // rather than oscillating around it.
        float d = Mathf.Clamp(targetLocalX, -48f, 48f) - godLocalX;
        if (Mathf.Abs(d) > 2f) Body.Brain.SetMove(new Vector2(Mathf.Sign(d), 0f), 1f);
        else Body.Brain.SetMove(Vector2.zero, 0f);
    }

    public void Stop()
    {
        if (Alive) Body.Brain.Stop();
    }

    /// Keeps his pivot inside the room: x within 49 of the room's centre, y at 44.
    public void KeepOnTrack(Vector3 roomWorld)
    {
        if (!Alive) return;
        Vector3 p = Body.transform.position;
        float dx = p.x - roomWorld.x;
        float dy = p.y - roomWorld.y;

        // A pivot within 0.75 of y 44 counts as on track; past that it is snapped back. The
        // warning goes out once for the life of this body, not once per drift.
        float cx = Mathf.Clamp(dx, -49f, 49f);
        bool driftedY = Mathf.Abs(dy - 44f) > 0.75f;
        if (driftedY && !m_warnedY)
        {
            m_warnedY = true;
            Plugin.Ctx.Log.Warn($"The god's pivot left y 44 (was {dy}); it is put back");
        }
        if (cx != dx || driftedY)
        {
            Body.transform.position = new Vector3(roomWorld.x + cx, roomWorld.y + 44f, p.z);
            // Velocity is zeroed so physics doesn't carry him straight back out past the clamp on
            // the next step.
            if (Body.Body != null) Body.Body.velocity = Vector3.zero;
        }
    }

    public enum Zone { Chest, Face, DreamFace }

    /// <summary>
    /// Every zone change resets the fixed-x flag, so only DreamFace pins x. For DreamFace, the
    /// world x is captured once, at the moment of the call: the god's world x plus (slot minus god)
    /// in local space. With the god at world 100, local 10, and the slot at local -20, it is 70.
    /// </summary>
    public void SetZone(Zone zone, float slotLocalX = 0f, float godLocalX = 0f, bool live = true)
    {
        SetZoneLive(live);
        m_zoneFixedX = false;
        switch (zone)
        {
            case Zone.Face:
                m_zoneSize = new Vector3(  44f, 28f, 64f);
                m_zoneOff  = new Vector3(   0f, -10f, -8f);
                break;
            case Zone.DreamFace: /// fixed in x where the face slot is
                m_zoneSize   = new Vector3(  40f, 26f, 64f);
                m_zoneOff    = new Vector3(   0f, -11f, -8f);
                m_zoneFixedX = true;
                m_zoneWorldX = Body != null
                    ? Body.transform.position.x + (slotLocalX - godLocalX) : 0f;
                break;
            default:
                m_zoneSize = new Vector3(  40f, 20f, 64f);
                m_zoneOff  = new Vector3(   0f, -8f, -8f);
                break;
        }
        PlaceZone();
    }

    /// Flips the hit box's collider and nothing else.
    public void SetZoneLive(bool live)
    {
        if (m_zoneCollider != null && m_zoneCollider.enabled != live) m_zoneCollider.enabled = live;
    }

    public bool ZoneLive
    {
        get { return m_zoneCollider != null && m_zoneCollider.enabled; }
    }

    /// Sizes the hit box and puts it at his pivot plus the zone offset.
    public void PlaceZone()
    {
        if (Body == null || m_hitZone == null) return;
        try
        {
            // The sign of the current x scale is kept, so a flipped hit box stays flipped while it
            // is resized. A zero scale counts as facing right.
            float side = Mathf.Sign(m_hitZone.localScale.x == 0f ? 1f : m_hitZone.localScale.x);
            var want = new Vector3(side * m_zoneSize.x, m_zoneSize.y, m_zoneSize.z);
            // Scale and position are written only when they differ, so a per-tick call doesn't
            // dirty the transform every frame.
            if (m_hitZone.localScale != want) m_hitZone.localScale = want;

            Vector3 pivot = Body.transform.position;
            Vector3 at    = pivot + m_zoneOff;
            if (m_zoneFixedX) at.x = m_zoneWorldX;

            if (m_hitZoneComp != null)
                Util.Set(m_hitZoneComp, "m_originalPosition", at - pivot);
            if (m_hitZone.position != at) m_hitZone.position = at;
        }
        catch (Exception e) { Plugin.Ctx.Log.WarnOnce("set zone", e); }
    }

    /// PlayerMovement refuses to flip while an animation is running; this turns its own
    /// m_allowFlip off while locked.
    public void LockFlip(bool locked)
    {
        // Repeated calls with the same state do nothing. The flag is recorded only after the field
        // write succeeds, so a failed write is retried on the next call.
        if (m_flipLocked == locked || m_move == null) return;
        try
        {
            Util.Set(m_move, "m_allowFlip", !locked);
            m_flipLocked = locked;
        }
        catch (Exception e) { Plugin.Ctx.Log.WarnOnce("lock flip", e); }
    }

    public void SetVulnerableMult(float mult)
    {
        try { Util.Set(Body.Health, "m_vulnerableDamageMult", mult); }
        catch (Exception e) { Plugin.Ctx.Log.WarnOnce("vulnerable mult", e); }
    }

    /// The spirit wings, drawn behind the body.
    exSprite m_wings;
    exSpriteAnimation m_wingsAnim;
    bool m_wingsSpread;

    public void AddWings()
    {
        var fill = KitArt.CreateSprite(Body.transform, m_lib.Sheet, Names.WingsFolded,
            0, Body.transform.position, exPlane.Anchor.BotCenter, false, 0f);
        fill.transform.localPosition = new Vector3(0f, 0f, 0.1f);
        fill.transform.localScale    = Vector3.one;
        // The -44 sprite offset matches the pivot's height of 44 above the room, which puts the
        // folded wings' bottom-centre anchor at the room's floor line.
        fill.offset = new Vector2(0f, -44f);
        m_wings = fill;
        m_wingsAnim = KitArt.Animate(fill, new[] {
            m_lib[Names.WingsSpread], m_lib[Names.WingsLoop], m_lib[Names.WingsFold] },
            m_lib[Names.WingsFolded], true);
    }

    /// The unfold only.
    public bool WingsSpread { get { return m_wingsSpread; } }
    public void SpreadWings()
    {
        if (m_wingsAnim == null || m_wingsSpread) return;
        m_wingsSpread = true;
        m_wingsAnim.Play(m_lib[Names.WingsSpread]);
    }

    /// Called every tick while spread: when the spread clip finishes, the loop plays.
    public void TickWings()
    {
        if (m_wingsAnim == null || !m_wingsSpread) return;
        // The spread clip plays once, and the loop starts on the first tick after it stops.
        // Anything else that stops the animator also restarts the loop.
        if (!m_wingsAnim.IsPlaying()) m_wingsAnim.Play(m_lib[Names.WingsLoop]);
    }

    /// Only from a spread pose.
    public void FoldWings()
    {
        if (m_wingsAnim == null || !m_wingsSpread) return;
        m_wingsSpread = false;
        m_wingsAnim.Play(m_lib[Names.WingsFold]);
    }
}
