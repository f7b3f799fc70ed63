/*
 * Tracks the hero's madness as a number from 0 to 80 and shows it as up to four pips above him,
 * with a violet tint that deepens with the pip count. Add, Blow and Tick's rate raise the value,
 * and Tick also drains it. MadnessView.Update redraws the frame and tint only when the pip count
 * or the hero instance changes.
 */
#nullable disable
using System;
using UnityEngine;
using BossKit;

namespace CthulhuBoss;

/// Madness -- the whole sanity story.

internal sealed class Madness
{
    const float MadnessMax = 80f;

    /// <summary>
    /// Frozen stops Add, Blow and Tick, but Set still writes Value. FaceDown blocks only the slow
    /// drain, not the clean-sign drain.
    /// </summary>
    public bool Frozen;
    public bool FaceDown;

    /// <summary>
    /// Kept within 0..80. Pips floors Value/20 plus a tiny nudge, so 19.9 gives 0, 39.999 gives 2
    /// and 80 gives 4.
    /// </summary>
    public float Value { get; private set; }

    /// 0..4 from the value alone.
    public int Pips { get { return Mathf.Clamp(Mathf.FloorToInt(Value / 20f + 1e-4f), 0, 4); } }

    /// <summary>
    /// Starting at -100 lets the slow drain begin at once. Each Set, Add or positive tick rate
    /// restarts the 1.5 second wait.
    /// </summary>
    float m_lastAdd = -100f;

    /// Blows closer together than BlowGap are ignored.
    float m_lastBlow = -100f;
    /// <summary>
    /// The first blow always counts, because m_lastBlow starts at -100. Blows at 1.00 and 1.10 add
    /// 4, not 8.
    /// </summary>
    const float BlowGap = 0.12f;

    public void Set(float v, float now)
    {
        Value = Mathf.Clamp(v, 0f, MadnessMax);
        m_lastAdd = now;
    }

    public void Add(float amount, float now)
    {
        if (Frozen || amount <= 0f) return;
        Value = Mathf.Min(MadnessMax, Value + amount);
        m_lastAdd = now;
    }

    /// Adds 4; returns whether the blow counted.
    public bool Blow(float now)
    {
        if (Frozen || now - m_lastBlow < BlowGap) return false;
        m_lastBlow = now;
        Add(4f, now);
        return true;
    }

    public void Tick(float dt, float now, float rateUp, bool inCleanSign)
    {
        if (Frozen || dt <= 0f) return;

        // The rise goes through Add, which stamps m_lastAdd, so while rateUp is positive only the
        // clean sign can pull Value down.
        if (rateUp > 0f) Add(rateUp * dt, now);

        // On the clean sign, Value drains 30 per second. Elsewhere, after 1.5 quiet seconds, it
        // drains 7 per second: for example, 20 with dt 0.5 becomes 16.5.
        if (inCleanSign) Value = Mathf.Max(0f, Value - 30f * dt);
        else if (!FaceDown && now - m_lastAdd >= 1.5f)
            Value = Mathf.Max(0f, Value - 7f * dt);
    }
}

/// The pips above the hero and the violet tint on his body.
internal sealed class MadnessView
{
    readonly DrownedGod m_god;
    exSprite m_pips;
    bool m_shown;
    GameObject m_tintedHero;
    Color m_tint;
    bool m_hasTint;
    int m_frame = -1;

    static readonly Color Violet = new Color(0.6f, 0.35f, 0.85f, 0f);

    public MadnessView(DrownedGod god) { m_god = god; }

    public void Create()
    {
        if (m_pips != null) return;
        var env = DrownedTemplates.Env;
        m_pips = Decals.Make(m_god, env, Names.Pips, Vector2.zero, exPlane.Anchor.BotCenter, -9f);
        m_pips.gameObject.SetActive(false);
    }

    /// <summary>
    /// Resetting m_frame to -1 makes the next shown Update redraw the frame and tint even if the
    /// pip count has not changed.
    /// </summary>
    public void Show(bool on) { m_shown = on; if (!on) { if (m_pips != null) m_pips.gameObject.SetActive(false); ClearTint(); m_frame = -1; } }

    /// Update the pips and tint only while the hero is alive.
    public void Update(Madness mad, Player hero)
    {
        if (!m_shown || m_pips == null || hero == null || hero.GetHealthComponent() == null
            || !hero.GetHealthComponent().IsAlive()) 
        {
            if (m_pips != null && m_pips.gameObject.activeSelf) m_pips.gameObject.SetActive(false);
            if (hero == null || hero.GetHealthComponent() == null || !hero.GetHealthComponent().IsAlive()) { ClearTint(); m_frame = -1; }
            return;
        }
        if (!m_pips.gameObject.activeSelf) m_pips.gameObject.SetActive(true);

        int f = mad.Pips;
        if (f != m_frame)
        {
            m_frame = f;
            Decals.Frame(m_pips, DrownedTemplates.Env.Sheet, Names.Pips, f);
            ApplyTint(hero.gameObject, f);
        }
        else if (m_tintedHero != hero.gameObject)
        {
            /// The hero may despawn/respawn with no frame change;
            /// re-pin the violet on the new instance so the tint survives death/respawn.
            ApplyTint(hero.gameObject, f);
        }

        Vector3 pos = hero.transform.position;
        float top;
        // If the hero's pivot is less than 4 below the arena origin, the pips sit 12 under the
        // pivot. Otherwise they sit 6 above his sprite's top bound, or 28 above the pivot if the
        // bounds can't be read.
        if (pos.y - m_god.Arena.transform.position.y > -4f) top = pos.y - 12f;
        else
        {
            var sr = hero.GetComponent<exSprite>();
            float above = pos.y + 22f;
            if (sr != null) try { above = pos.y + sr.boundingRect.yMax; } catch (Exception) { above = pos.y + 22f; }
            top = above + 6f;
        }
        m_pips.transform.position = new Vector3(Mathf.Round(pos.x), Mathf.Round(top), -9f);
    }

    void ApplyTint(GameObject hero, int frame)
    {
        ClearTint();
        // 1, 2 and 3 pips give alpha 0.2, 0.28 and 0.36, and 4 pips give 0.45. With 0 pips, only
        // the earlier clear happens.
        float a = frame == 3 ? 0.36f : frame == 2 ? 0.28f : frame == 1 ? 0.2f : frame <= 0 ? 0f : 0.45f;
        if (a <= 0f || hero == null) return;
        try
        {
            var c = new Color(Violet.r, Violet.g, Violet.b, a);
            KitArt.AddTint(hero, c);
            m_tintedHero = hero;
            m_tint = c;
            m_hasTint = true;
        }
        catch (Exception e) { Plugin.Ctx.Log.WarnOnce("hero tint", e); }
    }

    public void ClearTint()
    {
        if (m_hasTint)
        {
            try { if (m_tintedHero != null) KitArt.RemoveTint(m_tintedHero, m_tint); }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("hero tint remove", e); }
        }
        m_hasTint = false;
        m_tintedHero = null;
    }

    public void Destroy()
    {
        ClearTint();
        if (m_pips != null) { UnityEngine.Object.Destroy(m_pips.gameObject); m_pips = null; }
    }
}
