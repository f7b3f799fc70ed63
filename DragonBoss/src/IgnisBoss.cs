/*
 * Runs a dragon boss fight on top of KitBoss. BuildArena builds the hoard and the Firewash rays,
 * then spawns the fissure and chute stations, holding the unlit ones in a dormant look.
 * SpawnBodies then spawns the main body under an armour hit filter, creates the mind, and spawns
 * the mimics. Both SpawnBodies and OnFightStart dereference Hoard and Mind, so they rely on
 * BuildArena having run first. Each frame KitUpdate steps the hoard, ticks the mimics with the
 * mind's lying pool, and steps the mind while fighting. Every hit filter and fodder id installed
 * is recorded by instance id so OnCleanup can remove it from the kit's registries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    public sealed class IgnisBoss : KitBoss
    {
        /// <summary>
        /// Holds only mimics that spawned; a seat whose spawn threw becomes an inert mound in the
        /// hoard and is not added here.
        /// </summary>
        internal readonly List<IgnisMimic> Mimics = new List<IgnisMimic>();

        /// <summary>
        /// Stations in Layout order; the first Layout.FissuresLive entries are lit and the rest are
        /// dormant.
        /// </summary>
        internal readonly List<KitStation> Fissures = new List<KitStation>();

        internal readonly List<KitStation> Chutes = new List<KitStation>();

        /// <summary>
        /// Looks held over unlit stations; WakeDormantLooks wakes every non-null one.
        /// </summary>
        internal readonly List<IgnisDormantLook> DormantLooks = new List<IgnisDormantLook>();

        protected override Vector2 BarLocal { get { return Layout.BarLocal; } }

        /// <summary>
        /// Reads as phase 1 until the mind exists.
        /// </summary>
        internal int BeatPhase { get { return Mind == null ? 1 : Mind.BeatPhase; } }

        internal IgnisHoard Hoard;

        internal IgnisFirewash Wash;

        internal IgnisMind Mind;

        /// <summary>
        /// Starts at -10 so the first hit sound plays as soon as UnpausedTime + 10 reaches
        /// Tuning.HitSoundGap.
        /// </summary>
        private float m_lastHitSound = -10f;

        /// <summary>
        /// Pairs of a Health instance id and the exact delegate installed on it, handed to
        /// IgnisKitIds.Forget at cleanup.
        /// </summary>
        private readonly List<KeyValuePair<int, HitFilter>> m_filterIds =
            new List<KeyValuePair<int, HitFilter>>();

        /// <summary>
        /// Instance ids of mimic fodder objects, removed from the kit's human-only registry at
        /// cleanup.
        /// </summary>
        private readonly List<int> m_markIds = new List<int>();

        private float m_nextFrameNote;

        /// <summary>
        /// Hero Health that currently carries HeroFilter; null while none is installed.
        /// </summary>
        private Health m_heroHealth;

        /// <summary>
        /// Hoard build errors are held back until the Firewash has been attempted, and only then
        /// rethrown. A Firewash failure is logged instead, leaving Wash null, which the other
        /// members check before use.
        /// </summary>
        protected override void BuildArena(Room room)
        {
            Hoard = new IgnisHoard(this, room);

            Exception hoardFailure = null;
            try
            {
                Hoard.Build();
            }
            catch (Exception e)
            {
                hoardFailure = e;
            }

            try
            {
                // Attempted even when Hoard.Build threw, with whatever state the hoard reached.
                Wash = new IgnisFirewash(Hoard);
            }
            catch (Exception e)
            {
                Wash = null;
                Ctx.Log.Warn("the Firewash rays were not built, Ignis fights without his breath: " + e);
            }

            if (hoardFailure != null)
            {
                // The original hoard error is kept as the inner exception.
                throw new InvalidOperationException("the hoard build failed", hoardFailure);
            }

            for (int i = 0; i < Layout.Fissures.Length; i++)
            {
                // With 5 fissures and FissuresLive = 3, indices 0 to 2 use the lit template and
                // spec 1, while indices 3 and 4 use the dormant template and spec 2.
                bool lit = i < Layout.FissuresLive;
                KitStation st = SpawnStation(
                    lit ? Templates.Fissure : Templates.FissureDormant,
                    Layout.Fissures[i],
                    IgnisStations.FissureSpec(lit ? 1 : 2));
                FlameRelay relay = st.GetComponent<FlameRelay>();
                if (relay != null)
                {
                    relay.Hoard = Hoard;
                    // The relay is declared inside the loop, so each closure keeps its own relay
                    // and takes a fresh hoard key every time its station fires.
                    st.Fired += delegate { relay.Key = Hoard.NextKey(); };
                }
                KitArt.SetDepthOffset(st.gameObject, 12f);
                if (!lit)
                {
                    HoldDormant(st, "IgnisFissure_dormant");
                }
                Fissures.Add(st);
            }

            for (int i = 0; i < Layout.Chutes.Length; i++)
            {
                // With 3 chutes and ChutesLive = 2, indices 0 and 1 are lit chutes and index 2 is
                // spawned from the side dormant template with the dormant flag true.
                bool lit = i < Layout.ChutesLive;
                KitStation st = SpawnStation(
                    lit ? Templates.Chute : Templates.ChuteSideDormant,
                    Layout.Chutes[i],
                    IgnisStations.ChuteSpec(!lit, lit ? 1 : 2));
                IgnisStations.SetSpawnNode(st);
                ChuteRelay relay = st.GetComponent<ChuteRelay>();
                if (relay != null) relay.Hoard = Hoard;
                if (!lit)
                {
                    HoldDormant(st, "IgnisChuteSide_dormant");
                }
                Chutes.Add(st);
            }

            IgnisNotes.Note("arena: " + Hoard.Mounds.Count + " mounds, "
                + Fissures.Count + " fissures, " + Chutes.Count + " chutes, "
                + DormantLooks.Count + " dormant looks, "
                + "mimics " + (Templates.MimicTemplate != null ? "on" : "off (" + Templates.MimicFailed + ")"));
        }

        /// <summary>
        /// Any exception, including one from the clip lookup, is logged once under a key that holds
        /// the clip name. The station stays in its list without a look.
        /// </summary>
        private void HoldDormant(KitStation st, string clip)
        {
            try
            {
                IgnisDormantLook look = IgnisDormantLook.Hold(st, Templates.Env[clip]);
                // Hold may return null, and only real looks are kept.
                if (look != null) DormantLooks.Add(look);
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("dormant look " + clip, e);
            }
        }

        internal void WakeDormantLooks()
        {
            foreach (IgnisDormantLook l in DormantLooks)
            {
                if (l != null) l.Wake();
            }
        }

        protected override KitBody SpawnBodies(Room room)
        {
            KitBody body = KitBodies.Spawn<IgnisBrain>(
                this, Templates.BodyTemplate, Layout.BossStart, "Ignis");
            body.RefuseStatuses = true;

            // One delegate instance is both installed and recorded, so the Equals check in
            // IgnisKitIds.Forget matches it later.
            HitFilter filter = ArmourFilter;
            KitHealth.SetFilter(body.Health, filter);
            TrackFilter(body.Health, filter);
            body.Damaged += OnBodyDamaged;

            // Wash may be null here if its construction failed in BuildArena.
            Mind = new IgnisMind(this, body, Hoard, Wash);

            IgnisBodyEvents events = body.GetComponent<IgnisBodyEvents>();
            if (events != null) events.Wash = Mind.OnWashEvent;
            // Pool formation in the hoard is forwarded to the mind.
            Hoard.PoolFormed += Mind.OnPoolFormed;
            body.Brain.Face(Vector2.left);

            // Without a mimic template, no mimics and no inert mounds are added for the mimic
            // seats.
            if (Templates.MimicTemplate != null)
            {
                for (int i = 0; i < Layout.Mimics.Length; i++)
                {
                    try
                    {
                        Vector2 seat = Layout.Mimics[i];
                        // The body is lowered by MoundArtLift, so seat (-14, -14) spawns at (-14,
                        // -22.5). The names run IgnisMimic1, IgnisMimic2 and so on.
                        KitBody mb = KitBodies.Spawn<KitBrain>(
                            this, Templates.MimicTemplate,
                            new Vector2(seat.x, seat.y - Layout.MoundArtLift),
                            "IgnisMimic" + (i + 1));
                        IgnisMimic mimic = mb.GetComponent<IgnisMimic>();
                        mimic.Setup(mb, Hoard, "X" + (i + 1));
                        TrackFilter(mb.Health, mimic.FilterFn);
                        if (mimic.Fodder != null)
                        {
                            m_markIds.Add(mimic.Fodder.GetInstanceID());
                        }
                        Hoard.AddMimic(mimic);
                        Mimics.Add(mimic);
                    }
                    catch (Exception e)
                    {
                        Ctx.Log.Warn("mimic X" + (i + 1) + " did not spawn, its spot is a cold mound: " + e.Message);
                        try
                        {
                            // The inert mound uses the unlowered seat.
                            Hoard.AddInert(Layout.Mimics[i], "X" + (i + 1));
                        }
                        catch (Exception e2)
                        {
                            Ctx.Log.WarnOnce("inert mound", e2);
                        }
                    }
                }
            }

            return body;
        }

        /// <summary>
        /// The sleeping cutscene and snore play, then the roar and a hoard rattle after WakeRoarAt.
        /// The timed waits still run when LifeBody is null.
        /// </summary>
        protected override IEnumerator Intro()
        {
            if (LifeBody != null)
            {
                LifeBody.PlayCutscene(Templates.Body["IgnisDead"]);
                IgnisCues.Play("IgnisSnore", LifeBody.transform);
            }

            yield return WaitGameTime(Tuning.WakeRoarAt);

            if (LifeBody != null)
            {
                LifeBody.PlayCutscene(Templates.Body["IgnisRoar"]);
                Hoard.Rattle();
            }

            yield return WaitGameTime(Tuning.RoarTime);
        }

        /// <summary>
        /// Ends the roar action, installs the hero filter, then starts the mind and hoard regrowth.
        /// Mind is used without a null check.
        /// </summary>
        protected override void OnFightStart()
        {
            if (LifeBody != null) LifeBody.EndAction();
            SetHeroFilter(true);
            Mind.Start();
            Hoard.StartRegrowth();
            IgnisNotes.Note("fight: sounds " + (IgnisCues.Own ? "own" : "fallback")
                + ", mimics " + Mimics.Count);
        }

        protected override void OnPhase(int phase)
        {
            if (Mind != null) Mind.QueueBeat(phase);
        }

        /// <summary>
        /// The hoard steps every frame and gets the fighting flag. Mimics tick whenever a mind
        /// exists, even outside the fight, but the mind itself only steps while fighting.
        /// </summary>
        protected override void KitUpdate()
        {
            float dt = Time.deltaTime;

            if (Hoard != null) Hoard.Step(dt, Fighting);

            if (Mind != null)
            {
                IgnisMound lyingPool = Mind.LyingPool;
                foreach (IgnisMimic m in Mimics)
                {
                    if (m != null) m.Tick(dt, UnpausedTime, lyingPool);
                }

                if (Fighting) Mind.Step(dt);
            }

            // In self-test mode this writes a note at most every 10 unpaused seconds during the
            // fight; for example, a dt of 0.016 prints as "16.0 ms".
            if (KitSelfTest.Active && UnpausedTime >= m_nextFrameNote && Fighting)
            {
                m_nextFrameNote = UnpausedTime + 10.0f;
                IgnisNotes.Note("frame " + (dt * 1000f).ToString("0.0")
                    + " ms, tongues " + IgnisTongue.Live.Count
                    + ", fissure puffs " + Reported(true)
                    + ", boulders " + Reported(false));
            }
        }

        /// <summary>
        /// Sums the relay Reported counters over the fissures (true) or the chutes (false). Null
        /// stations and stations without a relay add nothing.
        /// </summary>
        private int Reported(bool fissures)
        {
            int total = 0;
            foreach (KitStation st in fissures ? Fissures : Chutes)
            {
                if (st == null) continue;
                if (fissures)
                {
                    FlameRelay r = st.GetComponent<FlameRelay>();
                    if (r != null) total += r.Reported;
                }
                else
                {
                    ChuteRelay r = st.GetComponent<ChuteRelay>();
                    if (r != null) total += r.Reported;
                }
            }

            return total;
        }

        private HitVerdict ArmourFilter(Health health, DamageInfo info, bool hitFriendly)
        {
            // Hits not from the hero are cancelled; only hero hits get scaled by armour state.
            if (!KitHealth.IsHeroHit(info))
            {
                return HitVerdict.Cancel;
            }

            // With no mind, hits count as crust hits.
            bool soft = Mind != null && Mind.Soft;
            // The flash flag is reset on every hero hit, so the hit flash follows the current
            // armour state.
            SetFlash(health, soft);
            // The damage amount is scaled in place on the DamageInfo before the hit is allowed.
            info.m_amount *= soft ? Tuning.WallowMult : Tuning.CrustMult;
            return HitVerdict.Allow;
        }

        private void SetFlash(Health health, bool on)
        {
            if (health == null)
            {
                return;
            }

            try
            {
                // Writes the health's hit-flash field by name. A failure is logged once and the
                // flash state stays as it was.
                Util.Set(health, "m_flashOnHit", on);
            }
            catch (Exception e)
            {
                if (Ctx != null) Ctx.Log.WarnOnce("ignis hit flash", e);
            }
        }

        /// <summary>
        /// All hit feedback sits inside one try block, so a failure here is logged once and does
        /// not break damage handling. Zero or negative damage gives no feedback.
        /// </summary>
        private void OnBodyDamaged(DamageInfo info)
        {
            try
            {
                if (LifeBody == null || info == null || info.m_amount <= 0f)
                {
                    return;
                }

                bool soft = Mind != null && Mind.Soft;
                Player hero = Util.Hero();
                Vector2 mob = (Vector2)LifeBody.transform.position + Layout.HitZoneCentre;
                Vector2 spot = mob;
                if (hero != null)
                {
                    // The aim point is 9 units above the hero's position. It is shifted from the
                    // hit-zone centre, clamped to 40% of HitZoneSize on each axis (plus or minus
                    // 28.8 and 16). Example: body at (0, 0), so mob = (0, 24), and hero at (100,
                    // 0) give toHero (100, -15) and spot (28.8, 9).
                    Vector2 toHero = (Vector2)hero.transform.position + new Vector2(0, 9.0f) - mob;
                    spot = mob + new Vector2(
                        Mathf.Clamp(toHero.x, -Layout.HitZoneSize.x * 0.4f, Layout.HitZoneSize.x * 0.4f),
                        Mathf.Clamp(toHero.y, -Layout.HitZoneSize.y * 0.4f, Layout.HitZoneSize.y * 0.4f));
                }

                if (soft)
                {
                    if (Templates.BloodSplash != null)
                    {
                        KitFx.SpawnFx(Templates.BloodSplash, spot, 0f);
                    }
                }
                else
                {
                    IgnisFx.OneShot(Arena.transform, "IgnisCrustSpark", spot,
                        -(spot.y - LifeBody.transform.position.y) - 2f, exPlane.Anchor.MidCenter);
                }

                // Sounds are rate-limited by HitSoundGap in unpaused time. Hits inside the gap
                // still show their effect.
                if (UnpausedTime - m_lastHitSound >= Tuning.HitSoundGap)
                {
                    m_lastHitSound = UnpausedTime;
                    IgnisCues.Play(soft ? "IgnisHurt" : "IgnisClink", LifeBody.transform);
                }
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("ignis hit feedback", e);
            }
        }

        /// <summary>
        /// Any filter installed earlier is always removed first, so repeated calls with true never
        /// stack filters, and false only removes.
        /// </summary>
        private void SetHeroFilter(bool on)
        {
            try
            {
                if (m_heroHealth != null)
                {
                    KitHealth.ClearFilter(m_heroHealth);
                    m_heroHealth = null;
                }

                if (!on)
                {
                    return;
                }

                Player hero = Util.Hero();
                m_heroHealth = hero != null ? hero.GetComponent<Health>() : null;
                if (m_heroHealth != null)
                {
                    HitFilter filter = HeroFilter;
                    KitHealth.SetFilter(m_heroHealth, filter);
                    // Each install is recorded, so the same hero id can appear more than once in
                    // m_filterIds.
                    TrackFilter(m_heroHealth, filter);
                }
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("ignis hero filter", e);
            }
        }

        private HitVerdict HeroFilter(Health health, DamageInfo info, bool hitFriendly)
        {
            try
            {
                // The object behind the hit is read from the damage source; a hit with no source
                // is allowed.
                GameObject src = info != null && info.m_source != null ? info.m_source.m_source : null;
                IgnisTongue tongue = src != null ? src.GetComponent<IgnisTongue>() : null;
                // A tongue hit on a hero standing in its shadow is cancelled instead of allowed.
                if (tongue != null && tongue.Shadowed(RoomLocal(health.transform.position)))
                {
                    return HitVerdict.Cancel;
                }
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("ignis hero filter hit", e);
            }

            return HitVerdict.Allow;
        }

        /// <summary>
        /// Each teardown step runs through Safe, so one failing step does not skip the steps after
        /// it.
        /// </summary>
        protected override void OnBossDying(DamageInfo info)
        {
            Safe("die mind", () => { if (Mind != null) Mind.Die(); });
            Safe("die wash", () => { if (Wash != null) Wash.Hide(); });
            Safe("die tongues", IgnisTongue.KillAll);
            Safe("die hoard", () => { if (Hoard != null) Hoard.StopAll(); });
            Safe("die mimics", FreezeMimics);
            Safe("die hero filter", () => SetHeroFilter(false));
            Safe("die armour filter", ClearArmourFilter);
            IgnisNotes.Note("Ignis killed");
        }

        /// <summary>
        /// The filters are cleared before the mimics freeze and the mind gloats.
        /// </summary>
        protected override void OnHeroKilledKit(Player hero)
        {
            Safe("gloat hero filter", () => SetHeroFilter(false));
            Safe("gloat armour filter", ClearArmourFilter);
            Safe("gloat mimics", FreezeMimics);
            Safe("gloat mind", () => { if (Mind != null) Mind.Gloat(); });
            Safe("gloat wash", () => { if (Wash != null) Wash.Hide(); });
            Safe("gloat tongues", IgnisTongue.KillAll);
            Safe("gloat hoard", () => { if (Hoard != null) Hoard.StopAll(); });
        }

        /// <summary>
        /// Lambdas and method groups such as IgnisTongue.KillAll both convert to this type for
        /// Safe.
        /// </summary>
        private delegate void CleanupStep();

        /// <summary>
        /// Runs one step and logs a failure once under "ignis " plus the label.
        /// </summary>
        private void Safe(string what, CleanupStep step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("ignis " + what, e);
            }
        }

        /// <summary>
        /// Null health or filter is skipped, and duplicates are kept.
        /// </summary>
        private void TrackFilter(Health h, HitFilter filter)
        {
            if (h != null && filter != null)
            {
                m_filterIds.Add(new KeyValuePair<int, HitFilter>(h.GetInstanceID(), filter));
            }
        }

        private void FreezeMimics()
        {
            foreach (IgnisMimic m in Mimics)
            {
                if (m != null) m.Freeze();
            }
        }

        /// <summary>
        /// Removes whatever filter LifeHealth carries, logging once on failure.
        /// </summary>
        private void ClearArmourFilter()
        {
            try
            {
                KitHealth.ClearFilter(LifeHealth);
            }
            catch (Exception e)
            {
                Ctx.Log.WarnOnce("ignis armour filter", e);
            }
        }

        protected override void OnFrozen(bool frozen)
        {
            if (Mind != null) Mind.SetFrozen(frozen);
        }

        /// <summary>
        /// Live filters are cleared before Forget runs. The id lists are emptied outside Safe, so
        /// they reset even if Forget throws.
        /// </summary>
        protected override void OnCleanup()
        {
            Safe("cleanup hero filter", () => SetHeroFilter(false));
            Safe("cleanup tongues", IgnisTongue.KillAll);
            Safe("cleanup hoard", () => { if (Hoard != null) Hoard.StopAll(); });
            Safe("cleanup armour filter", ClearArmourFilter);
            Safe("cleanup mimic filters", delegate
            {
                foreach (IgnisMimic m in Mimics)
                {
                    if (m != null) m.ClearFilter();
                }
            });
            Safe("cleanup kit ids", () => IgnisKitIds.Forget(m_filterIds, m_markIds));
            m_filterIds.Clear();
            m_markIds.Clear();
            Safe("cleanup stations", IgnisStations.Forget);
        }

        /// <summary>
        /// The boss counts as vulnerable exactly when the mind reports a bot window position.
        /// </summary>
        public override bool GetVulnerable()
        {
            Vector2 ignored;
            return BotWindow(out ignored);
        }

        public override Vector2 GetVulnerableTargetPosition()
        {
            Vector2 wp;
            if (BotWindow(out wp))
            {
                // The room-local window point is turned into a world point, then offset by
                // Tuning.BotOffset.
                return (Vector2)World(wp) - Tuning.BotOffset;
            }

            return base.GetVulnerableTargetPosition();
        }

        /// <summary>
        /// Because of short-circuiting, callers that check this first can use Mind without a null
        /// check.
        /// </summary>
        private bool BotWindowOpen
        {
            get
            {
                return Mind != null && !Killed && Fighting
                    && LifeBody != null && LifeBody.Alive;
            }
        }

        private bool BotWindow(out Vector2 p)
        {
            p = Vector2.zero;
            if (!BotWindowOpen)
            {
                return false;
            }

            Player hero = Util.Hero();
            if (hero == null)
            {
                return false;
            }

            PlayerMovement move = hero.GetComponent<PlayerMovement>();
            // A missing PlayerMovement or a top speed of 1 or less falls back to
            // Tuning.BotHeroSpeed.
            float top = move != null ? move.GetSpeedMax() : 0f;
            return Mind.BotWindow(
                RoomLocal(hero.transform.position),
                top > 1f ? top : Tuning.BotHeroSpeed, out p);
        }

        /// <summary>
        /// Works in room-local coordinates: heroFeet is turned to local for the mind, and the cover
        /// point is turned back to world. It returns false, with world set to zero, when the window
        /// is closed or the mind finds no cover.
        /// </summary>
        internal bool BotCoverSpot(Vector2 heroFeet, float heroSpeed, out Vector2 world)
        {
            world = Vector2.zero;
            Vector2 local;
            if (!BotWindowOpen || !Mind.BotCover(RoomLocal(heroFeet), heroSpeed, out local))
            {
                return false;
            }

            world = World(local);
            return true;
        }


        public override bool ShouldForceBotExitFodder(GameObject obj)
        {
            // Any object carrying an IgnisMimic counts as fodder the bot is forced to leave.
            return obj != null && obj.GetComponent<IgnisMimic>() != null;
        }

        /// <summary>
        /// The body box is centred on the body's x and raised by CapsuleCentreY. A body at (8, 24)
        /// gives x -20, y 23, width 56, height 16. LifeBody must be non-null.
        /// </summary>
        internal Rect BodyRect()
        {
            Vector2 c = RoomLocal(LifeBody.transform.position);
            Vector2 b = Layout.BodyBox;
            return new Rect(c.x - b.x * 0.5f, c.y + Layout.CapsuleCentreY - b.y * 0.5f, b.x, b.y);
        }

        internal float CapsuleEntry(Vector2 a, Vector2 b)
        {
            // Returns -1 while the body is missing or dead.
            if (LifeBody == null || !LifeBody.Alive)
            {
                return -1f;
            }

            return IgnisHoard.SegmentBox(a, b, BodyRect());
        }

        internal float CapsuleDistance(Vector2 a, Vector2 b)
        {
            // Returns float.MaxValue while the body is missing or dead, so distance checks treat
            // it as far away.
            if (LifeBody == null || !LifeBody.Alive)
            {
                return float.MaxValue;
            }

            return Geo.SegRect(a, b, BodyRect());
        }
    }
}
