using BossKit;
using UnityEngine;

namespace KrakenBoss;

/// <summary>
/// One arm's two pieces at a single cleat: the root pole, and the wrap coiled on the cleat
/// while the arm holds it.
///
/// Phases:
///   Rise:  root rise clip, handing on to the pole's hold clip; no wrap
///   Wrap:  root hold clip while the wrap clip plays once, then the wrap's hold clip
///   Hold:  both hold clips
///   Taut:  both taut clips
///   Whip:  root whip-off, and wrap whip-off if it was shown; hidden once the root clip ends
/// </summary>
internal sealed class ArmVisual
{
    private readonly HafgufaBoss m_boss;
    private readonly exSprite m_root;
    private readonly exSprite m_wrap;
    private readonly exSpriteAnimation m_rootAnim;
    private readonly exSpriteAnimation m_wrapAnim;

    private ArmPhase m_phase;
    private bool m_rootOn;
    private bool m_wrapOn;
    /// <summary>
    /// Set while the one-shot wrap clip runs, so Tick can swap to the resting clip once it ends.
    /// </summary>
    private bool m_wrapHoldPending;
    /// <summary>
    /// Counts down only while above zero; 0 means no hide pending.
    /// </summary>
    private float m_hideTimer;

    public ArmVisual(HafgufaBoss boss, Room room, string name)
    {
        m_boss = boss;
        ClipLibrary lib = Templates.Body;

        // The root pole and the wrap, each with its four clips.
        m_root = KitArt.CreateSprite(room.transform, lib.Sheet, "HafgufaArm_Hold", 0, boss.World(Vector2.zero),
                                     exPlane.Anchor.BotCenter, depthSorted: true, heightOffset: 0.30f);
        m_root.gameObject.name = name + "Root";
        m_rootAnim = KitArt.Animate(m_root, new[] { lib["HafgufaArm_Rise"], lib["HafgufaArm_Hold"],
            lib["HafgufaArm_Taut"], lib["HafgufaArm_WhipOff"] });
        m_wrap = KitArt.CreateSprite(room.transform, lib.Sheet, "HafgufaWrap_Hold", 0, boss.World(Vector2.zero),
                                     exPlane.Anchor.BotCenter, depthSorted: true, heightOffset: -0.2f);
        m_wrap.gameObject.name = name + "Wrap";
        m_wrap.offset = Layout.WrapOffset;
        m_wrapAnim = KitArt.Animate(m_wrap, new[] { lib["HafgufaWrap_Wrap"], lib["HafgufaWrap_Hold"],
            lib["HafgufaWrap_Taut"], lib["HafgufaWrap_WhipOff"] });
        // Both pieces get a cue source for sound played on them.
        Fx.EnsureCueSource(m_wrap.gameObject);
        Fx.EnsureCueSource(m_root.gameObject);
        // Hidden until the loop sends the first phase.
        Apply();
    }

    /// <summary>Put both pieces at a cleat and face them that way.</summary>
    public void PlaceAtCleat(int cleat)
    {
        PlaceRoot(Layout.ArmRoot(cleat), Layout.SideOf(cleat));
        Vector3 w = m_boss.World(Layout.Cleats[cleat]);
        m_wrap.transform.position = new Vector3(w.x, w.y, m_wrap.transform.position.z);
        var p = m_wrap.transform.localScale;
        // Mirrored horizontally for side 1 so the wrap faces its cleat's side.
        m_wrap.transform.localScale = new Vector3(Layout.SideOf(cleat) > 0 ? -1f : 1f, p.y, p.z);
    }

    /// <summary>Put the root piece at a local point, facing the given side.</summary>
    public void PlaceRoot(Vector2 local, int side)
    {
        Vector3 w = m_boss.World(local);
        m_root.transform.position = new Vector3(w.x, w.y, m_root.transform.position.z);
        var p = m_root.transform.localScale;
        m_root.transform.localScale = new Vector3(side > 0 ? -1f : 1f, p.y, p.z);
    }

    /// <summary>Show a phase on both pieces.</summary>
    public void Show(ArmPhase p)
    {
        m_phase = p;
        // Cleared first so a phase that replaces Wrap is not later overwritten by the wrap's hold
        // clip.
        m_wrapHoldPending = false;
        switch (p)
        {
            case ArmPhase.Free:
                m_rootOn = m_wrapOn = false;
                break;
            case ArmPhase.Rise:
                m_rootOn = true;
                m_wrapOn = false;
                m_rootAnim.Play(ClipName("HafgufaArm_Rise"));
                break;
            case ArmPhase.Wrap:
                m_rootOn = m_wrapOn = true;
                m_rootAnim.Play(ClipName("HafgufaArm_Hold"));
                m_wrapAnim.Play(ClipName("HafgufaWrap_Wrap"));
                // The wrap clip plays once; Tick then switches it to HafgufaWrap_Hold.
                m_wrapHoldPending = true;
                break;
            case ArmPhase.Hold:
                m_rootOn = m_wrapOn = true;
                m_rootAnim.Play(ClipName("HafgufaArm_Hold"));
                // A Hold that arrives while the wrap clip still plays waits for it to end instead
                // of cutting it off.
                if (m_wrapAnim.IsPlaying(ClipName("HafgufaWrap_Wrap")))
                    m_wrapHoldPending = true;
                else
                    m_wrapAnim.Play(ClipName("HafgufaWrap_Hold"));
                break;
            case ArmPhase.Taut:
                m_rootOn = m_wrapOn = true;
                m_rootAnim.Play(ClipName("HafgufaArm_Taut"));
                m_wrapAnim.Play(ClipName("HafgufaWrap_Taut"));
                break;
            case ArmPhase.Whip:
                m_rootOn = true;
                m_rootAnim.Play(ClipName("HafgufaArm_WhipOff"));
                // The wrap is only whipped off if it was shown; a rising arm has no wrap to take
                // off.
                if (m_wrapOn)
                    m_wrapAnim.Play(ClipName("HafgufaWrap_WhipOff"));
                break;
        }

        Apply();
    }

    /// <summary>
    /// Start an arm off the deck: the rising root is the one thing shown, the wrap not
    /// yet at its cleat.
    /// </summary>
    public void ShowRootRise()
    {
        m_phase = ArmPhase.Rise;
        m_rootOn = true;
        m_wrapOn = false;
        m_rootAnim.Play(ClipName("HafgufaArm_Rise"));
        Apply();
    }

    /// <summary>Hide both pieces t seconds from now.</summary>
    public void HideAfter(float t)
    {
        m_hideTimer = t;
    }

    /// <summary>
    /// Looks the clip up in the body library so the name played matches the clip the animation was
    /// built with.
    /// </summary>
    private static string ClipName(string name) => Templates.Body[name].name;

    /// <summary>
    /// Hand finished clips on to their resting ones and run the hide timer.
    /// </summary>
    public void Tick(float dt)
    {
        if (m_wrapHoldPending && !m_wrapAnim.IsPlaying(ClipName("HafgufaWrap_Wrap")))
        {
            m_wrapHoldPending = false;
            // The arm may have moved on to Taut or Whip while the wrap ran out; only a
            // settled Wrap or Hold takes the resting wrap clip.
            if (m_phase == ArmPhase.Wrap || m_phase == ArmPhase.Hold)
                m_wrapAnim.Play(ClipName("HafgufaWrap_Hold"));
        }
        // The check for the hold clip stops it being restarted every tick once the hand-off has
        // run.
        if (m_phase == ArmPhase.Rise && !m_wrapOn
            && !m_rootAnim.IsPlaying(ClipName("HafgufaArm_Rise")) && !m_rootAnim.IsPlaying(ClipName("HafgufaArm_Hold")))
            m_rootAnim.Play(ClipName("HafgufaArm_Hold"));   // Rise hands off to the pole's hold clip
        // The pieces are hidden but the phase stays Whip; the arm's state decides when it is free.
        if (m_phase == ArmPhase.Whip && !m_rootAnim.IsPlaying(ClipName("HafgufaArm_WhipOff")))
            m_rootOn = m_wrapOn = false; // the whip has finished; nothing left to show
        if (m_hideTimer > 0f)
        {
            m_hideTimer -= dt;
            // Sets Free so later ticks do not show the pieces again.
            if (m_hideTimer <= 0f) { m_rootOn = m_wrapOn = false; m_phase = ArmPhase.Free; }
        }
        Apply();
    }

    public void Apply()
    {
        Fx.Show(m_root, m_rootOn);
        Fx.Show(m_wrap, m_wrapOn);
    }
}
