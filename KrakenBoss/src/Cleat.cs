using System;
using BossKit;
using UnityEngine;

namespace KrakenBoss;

/// <summary>One cleat's sprites: the cleat plate, its pin and drip, and the pin's hit area.</summary>
internal sealed class Cleat
{
    public readonly CleatState State;
    public readonly int Index;
    private readonly HafgufaBoss m_boss;

    /// <summary>
    /// Raised when the hero strikes a held, awake pin: a player only from the cleat's
    /// foothold, a bot hero from anywhere.
    /// </summary>
    public event Action<Cleat> Blow;
    public bool Green { get; private set; }
    public Vector2 Local => Layout.Cleats[Index];

    private readonly exSprite m_cleat;
    private readonly exSprite m_pin;
    private readonly exSprite m_drip;
    private readonly Hittable m_hit;
    private readonly int[] m_iron;
    private readonly int[] m_green;
    private readonly int[] m_bright;
    // Last shown pin frame, so a steady one is not re-set every frame.
    private int m_shownFrame = -1;
    /// <summary>
    /// -1 for both forces the first SetPin to draw.
    /// </summary>
    private int m_shownKind = -1;        // 0 = iron, 1 = green, 2 = green bright
    private bool m_hitOn = true;
    private float m_flyTimer;

    public Cleat(HafgufaBoss boss, Room room, CleatState state, KitArt.Sheet env)
    {
        m_boss = boss;
        State = state;
        Index = state.Index;
        Vector2 at = Layout.Cleats[Index];

        // Frame 0 = sealed, 1 = open.
        EnvStrip strip = EnvLayout.HafgufaCleat;
        m_cleat = KitArt.CreateSprite(room.transform, env, strip.Name, state.Awake ? 0 : 1,
                                       boss.World(at), strip.Anchor, depthSorted: true, heightOffset: 0f);
        m_cleat.offset = strip.Offset;
        m_cleat.gameObject.name = "HafgufaCleat_" + Index;

        m_iron = env.Frames("HafgufaPin");
        m_green = env.Frames("HafgufaPinGreen");
        m_bright = env.Frames("HafgufaPinGreenBright");
        EnvStrip pinStrip = EnvLayout.HafgufaPin;
        m_pin = KitArt.CreateSprite(room.transform, env, pinStrip.Name, 0, boss.World(at),
                                    pinStrip.Anchor, depthSorted: true, heightOffset: -0.4f);
        m_pin.offset = pinStrip.Offset;
        m_pin.gameObject.name = "HafgufaPin_" + Index;

        EnvStrip dripStrip = EnvLayout.HafgufaPinDrip;
        m_drip = KitArt.CreateSprite(room.transform, env, dripStrip.Name, 0,
            boss.World(at + Layout.DripOffset(Index)), dripStrip.Anchor,
                                     depthSorted: true, heightOffset: -0.4f);
        m_drip.offset = dripStrip.Offset;
        m_drip.gameObject.name = "HafgufaPinDrip_" + Index;
        // The drip runs its own looping clip; Refresh only shows or hides it.
        KitArt.Animate(m_drip, default, Templates.Env["HafgufaPinDrip"], play: true);

        m_hit = Hittable.Create(room.transform, "HafgufaPinHit_" + Index, boss.World(Layout.PinCentre(Index)),
                                 Tuning.PinHurtbox, eAllowedDamageSource.Player, OnHit,
                                 immortal: true, layer: 25);
        // Presumably a minimum time between counted hits; its use is not shown here.
        m_hit.MinGap = Tuning.PinBlowGap;
        Refresh(false, false, 0f);
    }

    /// <summary>Only a hero's hit on a held, awake pin counts.</summary>
    private void OnHit(Hittable h, DamageInfo info)
    {
        // Hits on a free or sleeping pin, or from anything but the hero, are dropped.
        if (!State.Held || !State.Awake || !KitHealth.IsHeroHit(info)) return;
        var hero = Util.Hero();
        if (hero == null) return;
        // A bot hero counts from anywhere; a player only from the cleat's foothold.
        if (!HafgufaBoss.IsBotHero(hero) && !Layout.InFoothold(Index, m_boss.RoomLocal(hero.transform.position))) return;
        var b = Blow;
        if (b != null) b(this);
    }

    /// <summary>Wake the cleat and show its sealed frame.</summary>
    public void Wake()
    {
        State.Awake = true;
        SetCleatFrame(0);
    }

    private void SetCleatFrame(int f)
    {
        int[] frames = Templates.EnvSheet.Frames("HafgufaCleat");
        m_cleat.SetSprite(Templates.EnvSheet.Atlas, frames[f], false);
    }

    /// <summary>Show the pin's last iron frame briefly, then hide it.</summary>
    public void FlyOut()
    {
        m_flyTimer = 0.3f;
        // Frame 3 of the iron strip, shown for 0.3 s.
        SetPin(0, 3);
    }

    /// <summary>Show one cleat: its pin, its drip, and whether the pin may be hit.</summary>
    public void Refresh(bool green, bool covered, float time)
    {
        Green = green && State.Held && State.Awake;

        if (m_flyTimer > 0)
        {
            // Runs on frame time, so the fly-out ignores the time passed in.
            m_flyTimer -= Time.deltaTime;
            ShowPin(true);
            ShowDrip(false);
            SetHit(false);
            // The pin hides once the timer runs out, and normal display resumes next call.
            if (m_flyTimer <= 0) ShowPin(false);
            return;
        }

        bool up = State.Held && State.Awake;
        ShowPin(up);
        // The pin can be struck only while held, awake, live on the boss, and not covered.
        SetHit(up && m_boss.PinsLive && !covered);
        // The drip shows only while the pin is green.
        ShowDrip(Green);
        if (up)
            SetPin(Green ? ((Mathf.FloorToInt(time * 6f) & 1) == 0 ? 1 : 2) : 0,
                   Mathf.Clamp(State.Blows, 0, 2));
    }

    /// <summary>Pick the strip for a kind and show one frame of it.</summary>
    private void SetPin(int kind, int frame)
    {
        // Skips setting the sprite when the same frame is already shown.
        if (kind == m_shownKind && frame == m_shownFrame) return;
        m_shownKind = kind;
        m_shownFrame = frame;
        // Kind 0 is iron, 1 green, anything else bright.
        int[] strip = kind switch { 1 => m_green, 0 => m_iron, _ => m_bright };
        m_pin.SetSprite(Templates.EnvSheet.Atlas, strip[frame], false);
    }

    private bool m_wantPin, m_wantDrip;
    private void ShowPin(bool on) { m_wantPin = on; Fx.Show(m_pin, on); }
    private void ShowDrip(bool on) { m_wantDrip = on; Fx.Show(m_drip, on); }

    /// <summary>Reapply the last wanted visibility of the pin and the drip.</summary>
    public void Apply()
    {
        Fx.Show(m_pin, m_wantPin);
        Fx.Show(m_drip, m_wantDrip);
    }

    /// <summary>Switch the pin's hit area, only when it changes.</summary>
    private void SetHit(bool on)
    {
        // Skips calls that would not change the hit area's state.
        if (m_hitOn == on || m_hit == null) return;
        m_hitOn = on;
        m_hit.SetActive(on);
    }
}
