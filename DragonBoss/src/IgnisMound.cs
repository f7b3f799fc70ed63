using System;
using System.Collections.Generic;
using BossKit;
using HarmonyLib;
using UnityEngine;

namespace DragonBoss {
/// One flood mound.  It can be TAKEN (drunk by the boss as a pool),
/// SMASHED while it stands, or left alone.
///
/// A standing mound heats up step by step before it melts, and cools back
/// down when left alone.  A melted mound is a pool the boss can drink.
/// Left alone the pool dulls, crusts over and fades away.
///
/// `Centre` is where the mound sits for collision; `Box` is its wall and
/// `PoolBox` the area of its pool.  `Inert` mounds cannot be heated or
/// smashed.
sealed class IgnisMound
{
    public enum S { Spilling, Standing, Slump, Pool, PoolDull, Crust,
                    CrustFade, Draining, Smashing, Gone, }

    public readonly string Name;
    public readonly Vector2 Centre;
    /// The bounding box of the mound's wall.
    public Rect Box { get { return IgnisHoard.MoundBox(Centre); } }
    public Rect PoolBox { get { return IgnisHoard.PoolRect(Centre); } }
    public readonly bool Inert;
    public readonly bool IsSpill;
    public S State { get; private set; }
    public int HeatStep { get; private set; }
    public float PoolBorn { get; private set; }
    /// A mound whose heat has done its job no longer stops the flood.
    public bool StopsFire { get { return State == S.Standing || State == S.Slump; } }
    /// Does this occupy a heat site.  Only live unburned mounds do.
    public bool CountsStanding {
        // A spill that is still falling already holds its heat site, even though it cannot be
        // heated yet.
        get { return !Inert && (State == S.Standing || State == S.Slump
                                || State == S.Spilling); }
    }
    /// Solid to the player and to the break.
    public bool Solid { get { return m_solid; } }
    public bool IsLivePool { get { return State == S.Pool; } }

    private static readonly string[] HeatClips = { "IgnisMoundHeat0", "IgnisMoundHeat1",
                                                   "IgnisMoundHeat2", "IgnisMoundHeat3" };
    private static readonly string[] HeatCues = { null, "IgnisMoundHeat1",
                                                  "IgnisMoundHeat2", "IgnisMoundHeat3" };

    private readonly IgnisHoard m_hoard;
    private readonly int m_spillIndex;
    private GameObject m_blocker;
    private bool m_solid;
    private GameObject m_stand;
    private GameObject m_floor;
    private exSpriteAnimation m_standAnim;
    private exSpriteAnimation m_floorAnim;
    private GameObject m_pool;            // the realised drinking surface
    private DamageEffect m_poolDamage;
    private bool m_poolOn;
    private float m_timer;
    private float m_lastFire;             // last heat / last step of HeatStep

    /// Fire keys already counted.  Each one is a different heat site.
    private readonly List<int> m_keys = new List<int>();

    public IgnisMound(IgnisHoard hoard, Vector2 centre, string name, bool inert,
                      bool spill, int spillIndex)
    {
        m_hoard = hoard;
        Centre = centre;
        Name = name;
        Inert = inert;
        IsSpill = spill;
        m_spillIndex = spillIndex;
        Room room = hoard.Room;
        ClipLibrary env = Templates.Env;
        Vector3 world = hoard.World(new Vector2(centre.x, centre.y - Layout.MoundArtLift));

        exSprite stand = KitArt.CreateSprite(room.transform, env.Sheet,
            spill ? "IgnisMoundSpill" : "IgnisMoundHeat0",
            0, world, exPlane.Anchor.BotCenter, true, Layout.MoundArtLift);
        m_stand = stand.gameObject;
        m_standAnim = KitArt.Animate(stand,
            new[] { env["IgnisMoundHeat1"], env["IgnisMoundHeat2"],
                    env["IgnisMoundHeat3"], env["IgnisMoundSlump"],
                    env["IgnisMoundSmash"], env["IgnisMoundSpill"] },
            env["IgnisMoundHeat0"], !spill);

        exSprite floor = KitArt.CreateSprite(room.transform, env.Sheet,
            "IgnisMoundPool", 0, world, exPlane.Anchor.BotCenter,
            false, 0f);
        // A floor surface draws UNDER whatever stands on it.
        floor.transform.position = new Vector3(floor.transform.position.x,
                                               floor.transform.position.y, Layout.FloorZ);
        m_floor = floor.gameObject;
        m_floorAnim = KitArt.Animate(floor,
            new[] { env["IgnisMoundPoolDull"], env["IgnisMoundCrust"],
                    env["IgnisMoundCrustFade"], env["IgnisMoundDrain"] },
            env["IgnisMoundPool"], false);
        m_floor.SetActive(false);

        m_blocker = KitRoom.AddWall(room, Box, "IgnisMound" + name,
                                    22, !spill);

        m_lastFire = hoard.Now;
        if (spill)
        {
            State = S.Spilling;
            m_timer = Tuning.SpillTime;
            m_standAnim.Play(env["IgnisMoundSpill"]);
            // A spilling mound starts out passable so it does not trap whatever is standing where
            // it lands.
            m_blocker.SetActive(false);
            Vector3 c = hoard.World(centre);
            // The clear check covers a 26 by 16 box centred on the mound's world position, so the
            // spill only turns solid once nothing stands in that box.
            Rect feet = new Rect(c.x - 13f, c.y - 8f,
                                 26f, 16f);
            hoard.Boss.StartCoroutine(KitRoom.WaitUntilClear(feet, 3f, delegate
            {
                // The callback runs once the spot under the mound is clear, which can be after the
                // mound has already melted, been smashed or gone. It must not make those solid
                // again.
                if (State == S.Gone || State == S.Smashing || State == S.Pool
                    || State == S.PoolDull || State == S.Crust
                    || State == S.CrustFade || State == S.Draining) return;
                SetSolid(true);
            }));
        }
        else
        {
            State = S.Standing;
            m_solid = true;
        }
    }

    /// Heat this mound.  Returns true if this heat was counted.
    public bool Heat(int key)
    {
        // Only a Standing, non-Inert mound takes heat, and each key counts once, so one fire
        // source striking repeatedly raises HeatStep by one only.
        if (Inert || State != S.Standing || m_keys.Contains(key)) return false;
        m_keys.Add(key);
        // The key list keeps the latest 16 entries. A seventeenth key drops the oldest, and that
        // old key can then count again.
        if (m_keys.Count > 16) m_keys.RemoveAt(0);
        m_lastFire = m_hoard.Now;
        HeatStep++;
        // Reaching step 4 starts the melt and skips the clip and cue, because HeatClips and
        // HeatCues only cover steps 0 to 3.
        if (HeatStep >= Tuning.HeatSteps) BeginSlump();
        else
        {
            Play(m_standAnim, HeatClips[HeatStep]);
            IgnisCues.Play(HeatCues[HeatStep], m_stand.transform);
            IgnisNotes.Note(Name + " heat " + HeatStep);
        }
        return true;
    }

    private void BeginSlump()
    {
        State = S.Slump;
        m_timer = Tuning.SlumpTime;
        Play(m_standAnim, "IgnisMoundSlump");
        IgnisCues.Play("IgnisMoundMelt", m_stand.transform);
        IgnisNotes.Note(Name + " melts");
    }

    private void FormPool()
    {
        // The order here matters. The wall drops and the stand hides before the floor shows, so
        // the mound is never solid while it is a pool.
        SetSolid(false);
        m_stand.SetActive(false);
        m_floor.SetActive(true);
        Play(m_floorAnim, "IgnisMoundPool");
        PoolBorn = m_hoard.Now;
        m_poolOn = false;
        // The harmful surface only spawns while the boss is alive and the
        // fight is still on.
        KitBody body = m_hoard.Boss.LifeBody;
        // If the boss is dead or the fight is over, this still makes a pool with no harmful
        // surface, and m_poolDamage stays null, so the pool never turns harmful.
        if (body != null && body.Alive && !m_hoard.Boss.Won && !m_hoard.Boss.Killed)
        {
            m_pool = KitFx.SpawnOwned(Templates.PoolFx, m_hoard.World(Centre), 0f,
                                      body.gameObject, false);
            m_poolDamage = m_pool != null ? m_pool.GetComponent<DamageEffect>() : null;
            // OFF until the form-in finishes.
            if (m_poolDamage != null) m_poolDamage.AnimDamageOff();
        }
        State = S.Pool;
        m_hoard.OnPool(this);
    }

    /// TAKE.  Only does anything to a live pool.
    public void Take()
    {
        if (State != S.Pool) return;
        // Taking removes the harmful surface right away, before the 0.67-second drain clip plays
        // out.
        StopDamage();
        State = S.Draining;
        m_timer = Tuning.DrainTime;
        Play(m_floorAnim, "IgnisMoundDrain");
        IgnisNotes.Note(Name + " pool taken");
    }

    /// SMASH a standing mound before it melts.
    public bool Smash()
    {
        // A mound can be smashed only while Standing. A mound that is spilling, slumping or
        // already a pool ignores the smash.
        if (Inert || State != S.Standing) return false;
        State = S.Smashing;
        m_timer = Tuning.SmashTime;
        Play(m_standAnim, "IgnisMoundSmash");
        IgnisCues.Play("IgnisMoundSmash", m_stand.transform);
        // The wall drops when the smash starts, not when the 0.4-second smash clip ends.
        SetSolid(false);
        IgnisNotes.Note(Name + " smashed");
        return true;
    }

    public void StopDamage()
    {
        // Clearing the fields after the try means a failed despawn is logged once and the mound
        // still forgets the object, so a second StopDamage does not try again.
        if (m_pool != null)
        {
            try
            {
                // Drop the damage before the object goes back to the pool.
                if (m_poolDamage != null) m_poolDamage.AnimDamageOff();
                ExtentionsMethodsPool.Despawn(m_pool);
            }
            catch (Exception e) { m_hoard.Boss.Ctx.Log.WarnOnce("pool despawn", e); }
        }
        m_pool = null;
        m_poolDamage = null;
        m_poolOn = false;
    }

    private void SetSolid(bool on)
    {
        // The early return for an unchanged value keeps Touch from firing when nothing changed. A
        // null blocker leaves m_solid unchanged.
        if (m_blocker == null || m_solid == on) return;
        m_solid = on;
        KitRoom.SetSolid(m_blocker, on);
        m_hoard.Touch();
    }

    private static void Play(exSpriteAnimation anim, string clip)
    {
        // Play does nothing on an inactive object, so the floor clips only play once FormPool has
        // switched the floor on.
        if (anim != null && anim.gameObject.activeInHierarchy)
            anim.Play(Templates.Env[clip]);
    }

    public void Step(float dt, float now)
    {
        switch (State)
        {
        case S.Spilling:
            m_timer -= dt;
            if (m_timer > 0f) break;
            State = S.Standing;
            HeatStep = 0;
            m_lastFire = now;
            Play(m_standAnim, "IgnisMoundHeat0");
            break;
        case S.Standing:
            // Cooling takes one step per 10 seconds without heat. Resetting m_lastFire makes step
            // 3 reach 0 after 30 seconds, not all at once.
            if (HeatStep > 0 && now - m_lastFire >= Tuning.CoolTime)
            {
                HeatStep = HeatStep - 1;
                m_lastFire = now;
                Play(m_standAnim, HeatClips[HeatStep]);
            }
            break;
        case S.Slump:
            m_timer -= dt;
            if (m_timer <= 0f) FormPool();
            break;
        case S.Pool:
            // Live four-tenths of a second after it forms, not the instant
            // the slump ends.
            if (!m_poolOn && now - PoolBorn >= Tuning.PoolDamageDelay
                && m_poolDamage != null)
            {
                m_poolOn = true;
                m_poolDamage.AnimDamageOn();
            }
            // BeatPhase is clamped to 1..3 and used as a 0-based index, so PoolLife needs at least
            // three entries. Phase 0 uses the first and phase 5 uses the third.
            if (now - PoolBorn >= Tuning.PoolLife[Mathf.Clamp(m_hoard.Boss.BeatPhase, 1, 3) - 1])
            {
                // The pool dulls, then crusts over into steppable gold, then
                // fades away.
                StopDamage();
                State = S.PoolDull;
                m_timer = Tuning.PoolDullTime;
                Play(m_floorAnim, "IgnisMoundPoolDull");
                m_hoard.Touch();
            }
            break;
        case S.PoolDull:
            m_timer -= dt;
            if (m_timer <= 0f)
            {
                State = S.Crust;
                m_timer = Tuning.CrustHold;
                Play(m_floorAnim, "IgnisMoundCrust");
            }
            break;
        case S.Crust:
            m_timer -= dt;
            if (m_timer <= 0f)
            {
                State = S.CrustFade;
                m_timer = Tuning.CrustFadeTime;
                Play(m_floorAnim, "IgnisMoundCrustFade");
            }
            break;
        case S.CrustFade:
        // Draining and CrustFade both count down their own timer before vanishing. Draining lasts
        // 0.67 seconds; CrustFade lasts 4 seconds.
        case S.Draining:
            m_timer -= dt;
            if (m_timer <= 0f) Gone();
            break;
        case S.Smashing:
            m_timer -= dt;
            if (m_timer <= 0f) Gone();
            break;
        }
    }

    private void Gone()
    {
        State = S.Gone;
        SetSolid(false);
        if (m_stand != null) m_stand.SetActive(false);
        if (m_floor != null) m_floor.SetActive(false);
        // Only spill mounds give back their spill slot, using the index they were made with.
        if (IsSpill) m_hoard.ReleaseSpill(m_spillIndex);
        m_hoard.Touch();
    }
}

public class IgnisBrain : KitBrain {}
}
