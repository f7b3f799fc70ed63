/*
 * Builds every template the boss needs, once at load, into static fields that the stations and the
 * boss read later. The order matters: sounds load before the clip libraries so that the `snd`
 * lookup resolves cues; `Env` must be loaded before any station is reskinned; `ShotFx` must exist
 * before `GunTemplate` runs, because each gun copies it into its attack list. The head body
 * follows the damage clones, and the arena and boss template come last. Every station gets a
 * `StationEvents` component through `Prepare`, which `CapstanStation` and `GunStation` look up to
 * hook their `Belay` and `Spawned` callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// Holds the templates and artwork built at load: clips, damage effects, the head body
    /// and the trap stations.
    internal static class Templates
    {
        /// <summary>
        /// Head, wrap and lash clips, loaded on the octopus head material; its sheet also supplies
        /// `LashSegClip`.
        /// </summary>
        public static ClipLibrary Body;
        /// <summary>
        /// Station and cannonball clips on the plunger material; `Build` throws if any `EnvLayout`
        /// strip is absent from it.
        /// </summary>
        public static ClipLibrary Env;

        public static KitArt.Sheet EnvSheet;
        public static exSpriteAnimClip LashSegClip;

        /// <summary>
        /// Damage and effect prefabs; all stay null until `Build` has run.
        /// </summary>
        public static GameObject Head, BeakFx, Wave34Fx, Wave20Fx, LashSegFx, ShotFx, LashDot;
        public static GameObject Splash;
        public static GameObject Helm, Capstan, GunR, GunL, GunUp;

        /// <summary>
        /// These indices follow the order of the head's `Attacks` list: BeakSnap is entry 0 and
        /// BeakSnapLidded is entry 1.
        /// </summary>
        public const int AttackBite = 0, AttackBiteLidded = 1;

        /// <summary>
        /// Returns the boss template's GameObject; every other result is left in the static fields.
        /// </summary>
        public static GameObject Build(BossContext ctx)
        {
            SoundSet.Load(ctx);
            // Local lookup handed to both clip library loads, so clip sounds resolve by name
            // through the loaded `SoundSet`.
            AudioCue snd(string s) => SoundSet.ByName(s);
            Body = ClipLibrary.Load(ctx, "Hafgufa", KitArt.MaterialOf("EnemyOctopusHead"), snd);
            // Each `Rebuild` attaches a cue at time 0 and, where given, an animation event; for
            // example, Heave fires `AnimShake2` with 0.5 at time 0.7.
            Rebuild(Body, "HafgufaHead_Heave", KitArt.Sound(0, SoundSet.Surface),
                                         KitArt.Event(0.7f, "AnimShake2", 0.5f));
            Rebuild(Body, "HafgufaHead_Dive", KitArt.Sound(0, SoundSet.Dive));
            Rebuild(Body, "HafgufaHead_BeakSnap", KitArt.Sound(0, SoundSet.BeakSnap),
                                                  KitArt.Event(0.5f, "AnimAttack", Templates.AttackBite));
            Rebuild(Body, "HafgufaHead_BeakSnapLidded", KitArt.Sound(0, SoundSet.BeakSnap),
                                                        KitArt.Event(0.5f, "AnimAttack", Templates.AttackBite));
            Rebuild(Body, "HafgufaHead_Roar", KitArt.Sound(0, SoundSet.Roar),
                                              KitArt.Event(0.4f, "AnimShake2", 0.6f));
            Rebuild(Body, "HafgufaHead_Death", KitArt.Sound(0, SoundSet.Death));
            Rebuild(Body, "HafgufaWrap_Wrap", KitArt.Sound(0.4f, SoundSet.ArmWrap),
                                              KitArt.Event(0.4f, "KrakenWrap"));
            // Frames 0, 1, 2 play twice and do not loop, and `AnimDamageOff` fires at 0.25; the
            // clip becomes the lash segment's only clip further down.
            LashSegClip = Body.Sheet.Clip("HafgufaLashSeg", "HafgufaSeg_Taut", 10f, WrapMode.Once,
                                          new[] { KitArt.Event(0.25f, "AnimDamageOff") }, new[] { 0, 1, 2, 0, 1, 2 });

            Env = ClipLibrary.Load(ctx, "HafgufaEnv", KitArt.MaterialOf("TrapPlunger"), snd);
            EnvSheet = Env.Sheet;
            // Fails at load with the missing strip's name, before any station is reskinned from
            // these clips.
            foreach (var strip in EnvLayout.All)
                if (!Env.Has(strip.Name)) throw new System.InvalidOperationException("env strip " + strip.Name + " is missing from HafgufaEnv.clips.json");

            // The beak: cloned, audited, tuned to the bite values, its colliders swapped for one
            // `BiteBox` trigger, its sprite hidden, then registered as boss damage.
            BeakFx = KitFx.CloneDamage(ctx, "DFX_octHead_tentacleAttackTinted", "HafgufaBeakFx", true);
            Fx.AuditDamage(BeakFx);
            KitFx.TuneDamage(BeakFx, Tuning.BiteDamage, 0f, Tuning.BiteKnockback, 0f);
            Log(ctx, BeakFx, Fx.SetDamageBox(BeakFx, Tuning.BiteBox, Vector2.zero));
            HideSprite(BeakFx);
            ctx.RegisterBossDamage(BeakFx, Tuning.BiteDamage);

            // Two widths of the same invisible slam; see `WaveClone` for how depth shapes the box.
            Wave34Fx = WaveClone(ctx, "HafgufaWaveFx34", 34f);
            Wave20Fx = WaveClone(ctx, "HafgufaWaveFx20", 20f);

            // the stock tentacle strike, reclipped and shrunk
            LashSegFx = KitFx.CloneDamage(ctx, "DFX_tentacleBase", "HafgufaLashSeg", true);
            Fx.AuditDamage(LashSegFx);
            KitFx.TuneDamage(LashSegFx, Tuning.LashDamage, 0f, Tuning.LashKnockback, Tuning.LashStun);
            // Reflection sets the private flag on the clone's `DamageEffect` so that collision is
            // on from the effect's start.
            Util.Field(typeof(DamageEffect), "m_collisionOnAtStart").SetValue(LashSegFx.GetComponent<DamageEffect>(), true);
            Fx.FixEffectStart(LashSegFx);
            Fx.SetOnlyClip(LashSegFx, LashSegClip);
            KitFx.SetLifetime(LashSegFx, 0f, true);
            Log(ctx, LashSegFx, Fx.SetDamageBox(LashSegFx, new Vector2(14f, 12f), Vector2.zero));

            // the cannonball
            ShotFx = KitFx.CloneDamage(ctx, "DFXTrapProjectile3", "HafgufaShot", true);
            Fx.AuditDamage(ShotFx);
            KitFx.TuneDamage(ShotFx, Tuning.ShotDamage, 0f, Tuning.ShotKnockback, 0f);
            var shotDamage = ShotFx.GetComponent<DamageEffect>();
            // Set on the effect and on every non-null contact entry, so a hit through either path
            // removes the ball.
            shotDamage.m_destroyOnHit = true;
            foreach (var cd in shotDamage.m_contactData) if (cd != null) cd.m_destroyOnHit = true;
            Fx.FixEffectStart(ShotFx);
            Fx.SetOnlyClip(ShotFx, Env["HafgufaCannonball"]);
            // a miss rolls to the edge rather than waiting the clip out; the timer is the backstop
            KitFx.SetLifetime(ShotFx, Tuning.ShotLife, false);

            // The three reflected writes below need this component, so a stock prefab without it
            // stops the build.
            var motion = ShotFx.GetComponent<ParticleMotion>();
            if (motion == null) throw new System.InvalidOperationException("DFXTrapProjectile3 has no ParticleMotion");
            // A fixed range at `Tuning.ShotSpeed`, the same launch speed `GunStation.Miss` uses to
            // predict the flight.
            Util.Field(typeof(ParticleMotion), "m_speed").SetValue(motion, new MinMaxRange(Tuning.ShotSpeed));
            Util.Field(typeof(ParticleMotion), "m_bounce").SetValue(motion, Tuning.ShotBounce);
            // the stock trail: gone
            Util.Field(typeof(ParticleMotion), "m_trailObject").SetValue(motion, null);
            var maskField = Util.Field(typeof(ParticleMotion), "m_layerMask");
            // `LayerMask` is a struct, so this is a copy; any change must be written back through
            // the field.
            var mask = (LayerMask)maskField.GetValue(motion);
            // 512 is 1 << 9, the layer-9 bit named in the warning.
            if ((mask.value & 512) == 0)
            {
                ctx.Log.Warn("HafgufaShot: the vanilla shot's collision mask " + mask.value + " has no layer 9; walls added");
                // The combined bits are ORed in and the mask is stored back through reflection;
                // nothing changes when layer 9 was already set.
                mask.value |= 16777728;
                maskField.SetValue(motion, mask);
            }
            Log(ctx, ShotFx, Fx.SetDamageBox(ShotFx, new Vector2(8f, 8f), Vector2.zero));

            // Each ball spawned from this prefab carries it; `GunStation.OnSpawned` hands it the
            // boss.
            ShotFx.AddComponent<RollingShot>();

            LashDot = KitTemplates.Clone("DottedLineDot", "HafgufaLashDot", ctx.Holder);
            KitFx.SetLifetime(LashDot, 1f, false);

            Splash = Util.Prefab("BossVulnSplash");

            // Thirty health with at most four per hit means eight hits at least (30 / 4 = 7.5).
            // The beak effect spawns 23 up, matching the attack node.
            Head = KitBodies.CloneBody(ctx, "EnemyOctopusHead", "HafgufaHead", new BodySpec
            {
                Clips = Body, Idle = "HafgufaHead_Exposed", Run = "HafgufaHead_Exposed",
                Dead = "HafgufaHead_Death", Statue = "HafgufaHead_Statue",
                HealthMax = Tuning.HeadHealth, Resistance = 1f, VulnerableMult = 1f,
                MaxDamagePerHit = Tuning.HeadMaxDamagePerHit,
                AllowedDamage = 0,
                Mass = 600f,
                KnockbackSpeed = 0f,
                DieSound = null,
                Attacks = new List<AttackData>
                {
                    KitFx.Attack(Body["HafgufaHead_BeakSnap"], 1.2f, 0f, 50f),
                    KitFx.Attack(Body["HafgufaHead_BeakSnapLidded"], 1.2f, 0f, 50f),
                },
                Effects = new List<DamageEffectData> { KitFx.EffectData(BeakFx, false, 23f, 0f) },
                AttackSpawnNode = new Vector2(0f, 23f),
                CapsuleDirection = 0, CapsuleRadius = 3f, CapsuleHeight = 6f,
                CapsuleCenter = new Vector3(0f, 2f, 0f),
                HitZoneScale = new Vector3(Layout.HeadHitSize.x, Layout.HeadHitSize.y, 64f),
                HitZonePos = new Vector3(Layout.HeadHitCentre.x, Layout.HeadHitCentre.y, -8f),
                SpriteOffset = new Vector2(0f, -1f),
                Anchor = exPlane.Anchor.BotCenter,
            });
            var headRb = Head.GetComponent<Rigidbody>();
            headRb.isKinematic = false;            // held still while exposed; the glide is the chase
            // With every axis frozen and no gravity, physics forces do not move the body.
            headRb.constraints = RigidbodyConstraints.FreezeAll;
            headRb.useGravity = false;
            // Reflection clears the player's shadow prefab, so the head spawns without one.
            Util.Field(typeof(Player), "m_shadowPrefab").SetValue(Head.GetComponent<Player>(), null);
            Fx.EnsureCueSource(Head);

            // PropTrap stations from the vanilla plunger: six states, launch offset.
            Helm = StationTemplates.CloneTrap(ctx, "TrapPlunger", "HafgufaHelm");
            // Six state clips taken from the `HafgufaHelm` strips.
            StationTemplates.Reskin(Helm, KitArt.TrapStateClips(Env, "HafgufaHelm"), 6);
            // Takes entry 1 of the per-phase helm cooldowns, 10 seconds.
            StationTemplates.StripAttacks(Helm, Tuning.HelmCooldown[1]);
            // The helm aims only at 0 or 180 degrees, and the aim holds while an attack runs.
            StationTemplates.SetAim(Helm, 0f, lockWhileAttackActive: true, angles: new[] { 0f, 180f });
            SetOffset(Helm, EnvLayout.HafgufaHelm_inactive);
            // An extra port-side action clip, added beside the six state clips.
            Helm.GetComponent<exSpriteAnimation>().AddAnimation(Env["HafgufaHelm_actionPort"]);
            Prepare(Helm);

            Capstan = StationTemplates.CloneTrap(ctx, "TrapPlunger", "HafgufaCapstan");
            StationTemplates.Reskin(Capstan, KitArt.TrapStateClips(Env, "HafgufaCapstan"), 6);
            StationTemplates.StripAttacks(Capstan, Tuning.CapstanCooldown);
            // Seeded with capstan 0's list; each `CapstanStation` replaces it with its own index's
            // list, and `WakeBow` later replaces it again.
            StationTemplates.SetAim(Capstan, 0f, lockWhileAttackActive: true, angles: Layout.BearingList(0, bowAwake: false));
            SetOffset(Capstan, EnvLayout.HafgufaCapstan_inactive);
            Prepare(Capstan);

            // the deck guns are stock trap nozzles handed the boss's shot
            GunR = GunTemplate(ctx, "TrapSideWallWideSpoutLeft", "HafgufaGunR",
                               0f, new Vector2(-60f, 60f), Layout.GunSideMuzzle, EnvLayout.HafgufaGunR_inactive);
            GunL = GunTemplate(ctx, "TrapSideWallWideSpoutRight", "HafgufaGunL",
                               180f, new Vector2(120f, 240f), Layout.GunSideMuzzle, EnvLayout.HafgufaGunL_inactive);
            GunUp = GunTemplate(ctx, "TrapProjectileSingle", "HafgufaGunUp",
                                90f, new Vector2(30f, 150f), Layout.GunUpMuzzle, EnvLayout.HafgufaGunUp_inactive);

            var arena = KitArena.CloneColosseum(ctx, "HafgufaArena");

            // Uses the arena and the head's intro pivot, so it comes after both.
            var boss = KitTemplates.CreateBossTemplate<HafgufaBoss>(ctx, arena, Layout.HeadIntroPivot);

            ctx.Log.Info("Hafgufa built: " + (SoundSet.Own ? "own sounds" : "vanilla sounds")
                         + ", " + EnvLayout.All.Length + " env strips");
            return boss.gameObject;
        }

        /// <summary>
        /// Only events are supplied; every other `Rebuild` argument is passed as null.
        /// </summary>
        private static void Rebuild(ClipLibrary lib, string clip, params exSpriteAnimClip.EventInfo[] events)
            => lib.Rebuild(clip, null, null, events, null);

        /// An invisible foot-slam clone whose damage box reaches depth back from its origin.
        private static GameObject WaveClone(BossContext ctx, string name, float depth)
        {
            var fx = KitFx.CloneDamage(ctx, "DFX_InvisibleFootSlam", name, true);
            Fx.AuditDamage(fx);
            KitFx.TuneDamage(fx, Tuning.GreenWaterDamage, 0f, Tuning.GreenWaterKnockback, 0f);
            // The box spans depth by 16, centred half a depth back; for depth 34 the centre sits
            // at −17, covering x from −34 to 0.
            Log(ctx, fx, Fx.SetDamageBox(fx, new Vector2(depth, 16f), new Vector2(-depth * 0.5f, 0f)));
            return fx;
        }

        /// One deck gun: a stock trap reskinned, its arc and cooldown set, firing the boss's shot.
        private static GameObject GunTemplate(BossContext ctx, string vanilla, string name,
            float initial, Vector2 range, float muzzle, EnvStrip inactive)
        {
            var t = StationTemplates.CloneTrap(ctx, vanilla, name);
            StationTemplates.Reskin(t, KitArt.TrapStateClips(Env, name), 6);
            StationTemplates.SetAim(t, initial, lockWhileAttackActive: true, range: range, rangeFrame: 5f);
            // All three guns share `Tuning.GunCooldown`.
            StationTemplates.SetCooldown(t, Tuning.GunCooldown);
            // the boss's shot replaces the trap's stock effects
            Util.Field(typeof(PropTrap), "m_attackDamageEffects").SetValue(t.GetComponent<PropTrap>(),
                new List<DamageEffectData> { KitFx.EffectData(ShotFx, false, muzzle, 0f) });
            SetOffset(t, inactive);
            Prepare(t);
            return t;
        }

        /// Launch offset per the station's inactive strip.
        private static void SetOffset(GameObject trap, EnvStrip strip)
        {
            var sprite = trap.GetComponent<exSprite>();
            // Stations whose prefab has no `exSprite` keep their stock offset.
            if (sprite != null) sprite.offset = strip.Offset;
        }

        private static void Prepare(GameObject trap)
        {
            Fx.EnsureCueSource(trap);
            // Added only if absent, so calling this twice gives one component, which both station
            // classes fetch with `GetComponent`.
            if (trap.GetComponent<StationEvents>() == null) trap.AddComponent<StationEvents>();
        }

        /// Stock sprites off for our-artwork effect prefabs; the damage box remains.
        private static void HideSprite(GameObject fx)
        {
            var sprite = fx.GetComponent<exSprite>();
            if (sprite != null) sprite.enabled = false;
            var renderer = fx.GetComponent<Renderer>();
            if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// `old` is whatever `Fx.SetDamageBox` returned to describe the colliders it replaced.
        /// </summary>
        private static void Log(BossContext ctx, GameObject fx, string old)
            => ctx.Log.Info(fx.name + ": colliders replaced by one trigger box (was: " + old + ")");
    }
}
