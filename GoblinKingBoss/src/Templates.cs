/*
 * Builds, once at load, every prefab and animation clip the boss fight needs, and stores them in
 * static fields for later lookup. Build runs the steps in a fixed order: it binds sounds, loads
 * two clip libraries, checks that every named clip exists, adds animation events, clones and tunes
 * the damage effects, then builds the body, the four stations, the arena and the boss template.
 * Later steps read fields that earlier steps fill. The body spec needs SwatFx and SlapFx, and the
 * towers need DelugeFx. Missing art, a missing HitZone or a lap length mismatch throws. A missing
 * lobbed bomb or bot-avoid marker only logs a warning and leaves that field null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BossKit;
using UnityEngine;

namespace GoblinKingBoss
{
    /// <summary>
    /// Every prefab the boss needs: the body, its hit effects, the thrown objects, the bombs and the
    /// arena stations, cloned from vanilla prefabs and tuned once at load.
    /// </summary>
    static internal class Templates
    {
        /// <summary>
        /// These values are passed with the AnimAttack events added in RebuildClips. The body
        /// spec's Attacks and Effects lists are built in the same order, swat first and slap
        /// second, so keep the constants and both lists aligned.
        /// </summary>
        public const int AttackSwat = 0;
        public const int AttackSlap = 1;

        /// <summary>
        /// Filled by Build. They stay null until it has run, so nothing may read them earlier.
        /// </summary>
        static public ClipLibrary Body;
        static public ClipLibrary Env;
        static public exSpriteAnimClip MarkFast;
        static public GameObject BodyTemplate;
        static public GameObject SwatFx;
        static public GameObject SlapFx;
        static public GameObject BombBlastFx;
        static public GameObject BackfireFx;
        static public GameObject RamFx;
        static public GameObject CrownFx;
        static public GameObject ScepterFx;
        static public GameObject DelugeFx;
        static public GameObject LobBomb;
        static public GameObject Avoid;
        static public GameObject TowerA;
        static public GameObject TowerB;
        static public GameObject Brake;
        static public GameObject Gallows;
        /// <summary>
        /// Both clips are built from body frames in RebuildClips.
        /// </summary>
        static public exSpriteAnimClip SeatStop;
        static public exSpriteAnimClip DenyShake;
        /// <summary>
        /// These defaults stay in use when BuildEffects cannot measure a reference blast radius
        /// above 1.
        /// </summary>
        static public float BombBlastScale = 1.0f;
        static public float BackfireScale = 0.9f;

        /// <summary>
        /// Returns the boss template's GameObject. The call order inside matters, because each step
        /// reads fields set by the steps before it.
        /// </summary>
        static public GameObject Build(BossContext ctx)
        {
            // Sounds are bound first because Sfx.Get is handed to both library loads to resolve
            // clip sounds.
            CueSet cues = KitSounds.Build(ctx, Sounds.Cues, ctx.Holder);
            Sfx.Bind(ctx, cues);
            Body = ClipLibrary.Load(ctx, "grukk", KitArt.MaterialOf("EnemyGoblin"), Sfx.Get);
            Env  = ClipLibrary.Load(ctx, "grukkenv", KitArt.MaterialOf("TrapFloorSpikes_BelowMedium"), Sfx.Get);
            // The check runs before RebuildClips, which looks clips up by name and would otherwise
            // fail on the first one missing rather than report them all.
            CheckClips();
            RebuildClips();
            // Effects must exist before the body spec, which references SwatFx and SlapFx, and
            // before BuildStations, whose towers strike with DelugeFx.
            BuildEffects(ctx);

            // Idle and Run both use the seat roll clip, so the body shows the same animation
            // standing or moving.
            BodySpec spec = new BodySpec
            {
                Clips = Body,
                Idle = "GrukkSeatRoll",
                Run = "GrukkSeatRoll",
                Dead = "GrukkDeath",
                Statue = "GrukkStatue",
                HealthMax = Tuning.HealthMax,
                Resistance = Tuning.Resistance,
                VulnerableMult = Tuning.VulnerableMult,
                MaxDamagePerHit = Tuning.MaxDamagePerHit,
                AllowedDamage = eAllowedDamageSource.Hero,
                Speed = Tuning.WalkSpeed,
                Mass = 600f,
                KnockbackSpeed = 0f,
                DieSound = null,
                AttackSpawnNode = new Vector2(0f, Tuning.AttackNodeY),
                Attacks = new List<AttackData>()
                {
                    KitFx.Attack(Body["GrukkSwat"], 0.1f, 0f, 30f),
                    KitFx.Attack(Body["GrukkSlap"], 0.1f, 0f, Tuning.SlapRange)
                },
                Effects = new List<DamageEffectData>()
                {
                    KitFx.EffectData(SwatFx, false, Tuning.SwatOffset, 0f),
                    KitFx.EffectData(SlapFx, false, Tuning.SlapOffset, 0f)
                },
                CapsuleDirection = 0,
                CapsuleRadius = Forms.SeatedRadius,
                CapsuleHeight = Forms.SeatedHeight,
                CapsuleCenter = Forms.SeatedCentre,
                HitZoneScale = Forms.SeatedHitZone,
                HitZonePos = Forms.SeatedHitPos,
                SpriteOffset = Vector2.zero,
                Anchor = exPlane.Anchor.BotCenter
            };
            // The checks after the clone depend on this call returning a body that carries a
            // HitZone child.
            BodyTemplate = KitBodies.CloneBody(ctx, "EnemyGoblin", "GrukkBody", spec);
            if (BodyTemplate.transform.Find("HitZone") == null)
            {
                throw new InvalidOperationException("GrukkBody has no HitZone child");
            }
            KitArt.EnsureSoundReceiver(BodyTemplate);

            // Runs after BuildEffects because BuildTower reads DelugeFx.
            BuildStations(ctx);

            //The track the fight runs on and the track the art is drawn on have to be the same length,
            //or one of them is wrong
            if (Mathf.Abs(RailLine.LapLen - Tuning.Lap) > 0.1f)
            {
                throw new InvalidOperationException("RailLine lap " + RailLine.LapLen + " differs from Tuning.Lap " + Tuning.Lap);
            }

            Room arena = KitArena.CloneColosseum(ctx, "GrukkArena");
            // The boss template starts seated at the rail position given by Tuning.IntroStopS.
            GrukkBoss template = KitTemplates.CreateBossTemplate<GrukkBoss>(ctx, arena, RailLine.Seat(Tuning.IntroStopS));
            ctx.Log.Info("Grukk built: body, " + Body.All.Count() + " body clips, " + Env.All.Count()
                + " arena clips, sounds " + (Sfx.Own ? "own" : "vanilla fallback"));
            return template.gameObject;
        }

        /// <summary>
        /// Every name here must exist in the body library, or CheckClips throws.
        /// </summary>
        static readonly string[] BodyClips = new string[]
        {
            "GrukkSeatRoll", "GrukkLob", "GrukkSwat", "GrukkPanic", "GrukkLurch", "GrukkUnthroned",
            "GrukkDazed", "GrukkWaddle", "GrukkIdle", "GrukkSlap", "GrukkTowed", "GrukkClimb",
            "GrukkTantrum", "GrukkWhistle", "GrukkDeath", "GrukkStatue", "GrukkEmptyRoll",
            "GrukkEmptyStop", "GrukkHopper", "GrukkHopperSmoke",
        };
        /// <summary>
        /// Every name here must exist in the arena library, checked the same way.
        /// </summary>
        static readonly string[] EnvClips = new string[]
        {
            "GrukkRails", "GrukkStraw", "GrukkLoot", "GrukkRope", "GrukkKnot", "GrukkSpark",
            "GrukkSteam", "GrukkCrownMark", "GrukkCrownSpin", "GrukkScepterSpin", "GrukkHook",
            "GrukkLifeline", "GrukkBombShadow", "GrukkTowerGauge",
        };

        /// <summary>
        /// Collects every missing clip, prefixed with its library name, and throws once with the
        /// full list. A station name and a trap state give a name such as grukkenv.GrukkBrake_
        /// followed by that state.
        /// </summary>
        static void CheckClips()
        {
            List<string> missing = new List<string>();
            foreach (string name in BodyClips)
            {
                if (!Body.Has(name)) missing.Add("grukk." + name);
            }
            foreach (string name in EnvClips)
            {
                if (!Env.Has(name)) missing.Add("grukkenv." + name);
            }
            //Every station needs a clip for each trap state
            foreach (string station in new string[]{ "GrukkTowerA", "GrukkTowerB", "GrukkBrake", "GrukkGallows" })
            {
                foreach (string state in KitArt.TrapStates)
                {
                    if (!Env.Has(station + "_" + state)) missing.Add("grukkenv." + station + "_" + state);
                }
            }
            if (missing.Count > 0)
            {
                throw new InvalidOperationException("Grukk art is missing: " + string.Join(", ", missing.ToArray()));
            }
        }

        //A copy of the events a clip already carries, so new ones can be added to them
        static List<exSpriteAnimClip.EventInfo> EventsOf(ClipLibrary lib, string name)
        {
            exSpriteAnimClip clip = lib[name];
            return clip.eventInfos == null ? new List<exSpriteAnimClip.EventInfo>()
                : new List<exSpriteAnimClip.EventInfo>(clip.eventInfos);
        }

        /// <summary>
        /// For the three body clips, new events are appended to those already on the clip. For the
        /// tower action clips, the given events replace the clip's events outright.
        /// </summary>
        static void RebuildClips()
        {
            List<exSpriteAnimClip.EventInfo> ev = EventsOf(Body, "GrukkSwat");
            // The swat hits at 0.5333 into its clip and the slap at 0.35, each event carrying its
            // attack index.
            ev.Add(KitArt.Event(0.5333f, "AnimAttack", Templates.AttackSwat));
            Body.Rebuild("GrukkSwat", eventInfos: ev);
            ev = EventsOf(Body, "GrukkSlap");
            ev.Add(KitArt.Event(0.35f, "AnimAttack", Templates.AttackSlap));
            Body.Rebuild("GrukkSlap", eventInfos: ev);
            ev = EventsOf(Body, "GrukkEmptyRoll");
            // Two rail clacks are added, at 0.1 and 0.3, to the empty cart roll.
            ev.Add(KitArt.Sound(0.1f, Sfx.Get("GrukkRailClack")));
            ev.Add(KitArt.Sound(0.3f, Sfx.Get("GrukkRailClack")));
            Body.Rebuild("GrukkEmptyRoll", eventInfos: ev);
            Env.Rebuild("GrukkTowerA_action", eventInfos: new exSpriteAnimClip.EventInfo[]
            {
                KitArt.Event(0.5f, "AnimAttack", 0)
            });
            // Tower B sets a pour depth at 0.3, strikes at 0.5 and resets its depth at 1.2. Tower
            // A only strikes, at 0.5.
            Env.Rebuild("GrukkTowerB_action", eventInfos: new exSpriteAnimClip.EventInfo[]
            {
                KitArt.Event(0.3f, "AnimDepth", Tuning.TowerBPourDepth),
                KitArt.Event(0.5f, "AnimAttack", 0),
                KitArt.Event(1.2f, "AnimDepthReset")
            });
            //A faster ticking version of the crown mark
            MarkFast = Env.Sheet.Clip("grukkenvGrukkCrownMarkFast", "GrukkCrownMark", Tuning.MarkFastFps, WrapMode.Loop, null, null);
            // The frame list holds only frame 0, so this loops a single still seat roll frame at 1
            // fps, which reads as a held pose.
            SeatStop = Body.Sheet.Clip("grukkGrukkSeatStop", "GrukkSeatRoll", 1f, WrapMode.Loop, null, new int[]{ 0 });
            // The frame rate is DenyShakeOrder.Length / 0.6 = 6 / 0.6 = 10 fps, so the six frames
            // play once through in 0.6 s.
            DenyShake = Body.Sheet.Clip("grukkGrukkDenyShake", "GrukkSlap", DenyShakeOrder.Length / 0.6f, WrapMode.Once, null, DenyShakeOrder);
        }

        /// <summary>
        /// Frames of the slap clip, in play order. Changing the length changes DenyShake's frame
        /// rate but keeps its 0.6 s duration.
        /// </summary>
        static readonly int[] DenyShakeOrder = new int[]{ 0, 1, 0, 2, 0, 1 };

        static void BuildEffects(BossContext ctx)
        {
            // Each damage clone is tuned and then registered with the same damage value it was
            // tuned to.
            SwatFx = KitFx.CloneDamage(ctx, "OrcSwipe", "GrukkSwatFx");
            KitFx.TuneDamage(SwatFx, damage: Tuning.SwatDamage, rate: 0f, knockback: Tuning.SwatKnockback, stun: 0f);
            ctx.RegisterBossDamage(SwatFx, Tuning.SwatDamage);
            SlapFx = KitFx.CloneDamage(ctx, "OrcSwipe", "GrukkSlapFx");
            KitFx.TuneDamage(SlapFx, damage: Tuning.SlapDamage, rate: 0f, knockback: Tuning.SlapKnockback, stun: 0f);
            ctx.RegisterBossDamage(SlapFx, Tuning.SlapDamage);
            BombBlastFx = KitFx.CloneDamage(ctx, "Effect_BombExplosion", "GrukkBombBlastFx");
            KitFx.TuneDamage(BombBlastFx, damage: Tuning.BombDamage, rate: 0f, knockback: Tuning.BombKnockback, stun: Tuning.BombStun);
            ctx.RegisterBossDamage(BombBlastFx, Tuning.BombDamage);
            //Scale the blasts so their reach matches the wanted radius
            float refBlast = HitRadius(BombBlastFx);
            // For example, a reference radius of 2 with a BombRadius of 3 gives a bomb scale of
            // 1.5. A reference of 1 or less keeps the defaults.
            if (refBlast > 1f)
            {
                BombBlastScale = Tuning.BombRadius / refBlast;
                BackfireScale = Tuning.BackfireRadius / refBlast;
            }
            ctx.Log.Info("Effect_BombExplosion hit radius " + refBlast.ToString("0.0")
                + ": bomb scale " + BombBlastScale.ToString("0.00") + ", backfire scale " + BackfireScale.ToString("0.00"));
            BackfireFx = KitFx.CloneDamage(ctx, "Effect_BombExplosion", "GrukkBackfireFx");
            KitFx.TuneDamage(BackfireFx, damage: Tuning.BackfireDamage, rate: 0f, knockback: Tuning.BackfireKnockback, stun: 0f);
            ctx.RegisterBossDamage(BackfireFx, Tuning.BackfireDamage);

            // The ram effect has no particle motion and no sprites. Its collision is on from the
            // start, and its box measures RamBoxLong by RamBoxWide.
            RamFx = KitFx.CloneDamage(ctx, "DFX_MineCart1Roll", "GrukkRamFx");
            KitFx.TuneDamage(RamFx, damage: Tuning.RamDamage, rate: Tuning.RamRate, knockback: Tuning.RamKnockback, stun: 0f);
            ctx.RegisterBossDamage(RamFx, Tuning.RamDamage);
            Strip<ParticleMotion>(RamFx);
            //Kept until the boss removes it
            KitFx.SetLifetime(RamFx, 0f, false);
            Util.Set(RamFx.GetComponent<DamageEffect>(), "m_collisionOnAtStart", true);
            HideSprites(RamFx);
            // SetBox replaces only the colliders on the root object and leaves any child colliders
            // in place.
            SetBox(RamFx, new Vector2(Tuning.RamBoxLong, Tuning.RamBoxWide), true);
            NeedKinematicBody(RamFx);

            CrownFx = BuildThrow(ctx, "GrukkCrownFx", "GrukkCrownSpin");
            ScepterFx = BuildThrow(ctx, "GrukkScepterFx", "GrukkScepterSpin");

            // The deluge is a hidden floor spike hit sized to one patch, PatchW by PatchH, with a
            // short fixed lifetime.
            DelugeFx = KitFx.CloneDamage(ctx, "DFX_InvisibleFloorSpikes", "GrukkDelugeFx");
            KitFx.TuneDamage(DelugeFx, damage: Tuning.DelugeDamage, rate: 0f, knockback: Tuning.DelugeKnockback, stun: Tuning.DelugeStun);
            KitFx.SetLifetime(DelugeFx, 0.79999995f, false);
            SetBox(DelugeFx, new Vector2(Tuning.PatchW, Tuning.PatchH), true);

            //The lobbed bomb is art only: no damage, no colliders and nothing spawned when it goes
            try
            {
                LobBomb = KitArt.CloneSilent(ctx, "Bomb", "GrukkLobBomb");
                Strip<ParticleMotion>(LobBomb);
                Strip<DamageEffect>(LobBomb);
                foreach (Collider c in LobBomb.GetComponentsInChildren<Collider>(true))
                {
                    // DestroyImmediate removes the component at once, so the template is clean
                    // before it is ever cloned.
                    UnityEngine.Object.DestroyImmediate(c);
                }
                Effect bombEffect = LobBomb.GetComponent<Effect>();
                if (bombEffect != null)
                {
                    // Clearing the spawn-on-destroy reference is what stops anything being spawned
                    // when the art goes away.
                    Util.Set(bombEffect, "m_spawnOnDestroy", null);
                    KitFx.SetLifetime(LobBomb, 0f);
                }
            }
            catch (Exception e)
            {
                LobBomb = null;
                ctx.Log.Warn("The lobbed bomb's art (vanilla Bomb) is missing; bombs show only their shadow: " + e.Message);
            }

            // The marker deals no damage, cannot be nullified and is invisible. If its vanilla
            // source is absent, Avoid stays null.
            try
            {
                Avoid = KitFx.CloneDamage(ctx, "DFXBotAvoid-Troll", "GrukkAvoid");
                KitFx.TuneDamage(Avoid, damage: 0f, rate: 0f, knockback: 0f, stun: 0f);
                KitFx.SetNullifyable(Avoid, false);
                HideSprites(Avoid);
            }
            catch (Exception e)
            {
                Avoid = null;
                ctx.Log.Warn("No bot-avoid marker (DFXBotAvoid-Troll): " + e.Message);
            }
        }

        /// <summary>
        /// A thrown object: the GoblinDaggerProjectile prefab, hitting every player it passes and
        /// drawn as the object's own spin.
        /// </summary>
        static GameObject BuildThrow(BossContext ctx, string name, string spinClip)
        {
            GameObject fx = KitFx.CloneDamage(ctx, "GoblinDaggerProjectile", name);
            KitFx.TuneDamage(fx, damage: Tuning.ThrowDamage, rate: 0f, knockback: Tuning.ThrowKnockback, stun: 0f);
            ctx.RegisterBossDamage(fx, Tuning.ThrowDamage);
            Strip<ParticleMotion>(fx);
            KitFx.SetLifetime(fx, 0f, false);  //the boss removes it
            DamageEffect de = fx.GetComponent<DamageEffect>();
            Util.Set(de, "m_destroyOnHit", false);  //several of the players are hit
            Util.Set(de, "m_collisionOnAtStart", true);
            // Each contact entry carries its own m_destroyOnHit flag, which is cleared too. A null
            // list, or null entries in it, are skipped.
            System.Collections.IList contacts = Util.Get<System.Collections.IList>(de, "m_contactData");
            if (contacts != null)
            {
                foreach (object contact in contacts)
                {
                    if (contact != null) Util.Set(contact, "m_destroyOnHit", false);
                }
            }
            Effect effect = fx.GetComponent<Effect>();
            // The sideways offset range is fixed at zero and free rotation is turned off.
            Util.Set(effect, "m_offsetX", new MinMaxRange(0f));
            Util.Set(effect, "m_freeRotate", false);
            exSpriteAnimClip spin = Env[spinClip];
            // Every clip on the clone is replaced by the spin clip. The returned count is checked
            // below.
            int replaced = KitArt.SwapClips(fx, source => spin);
            exSprite face = fx.GetComponent<exSprite>();
            // Shows the spin's first frame, centred, before any animation plays. It is skipped
            // when the sprite is absent or the clip has no frames.
            if (face != null && spin.frameInfos.Count > 0)
            {
                face.anchor = exPlane.Anchor.MidCenter;
                face.offset = Vector2.zero;
                face.SetSprite(spin.frameInfos[0].atlas, spin.frameInfos[0].index);
            }
            if (replaced == 0)
            {
                ctx.Log.Warn(name + ": no clip was swapped for " + spinClip);
            }
            NeedKinematicBody(fx);
            return fx;
        }

        /// <summary>
        /// The hit radius of an effect: the largest of its colliders, scaled to world size.
        /// </summary>
        static float HitRadius(GameObject fx)
        {
            float value = 0f;
            foreach (Collider c in fx.GetComponentsInChildren<Collider>(true))
            {
                float s = Mathf.Max(Mathf.Abs(c.transform.lossyScale.x), Mathf.Abs(c.transform.lossyScale.y));
                SphereCollider sphere = c as SphereCollider;
                BoxCollider box = c as BoxCollider;
                CapsuleCollider capsule = c as CapsuleCollider;
                float r = 0f;
                if (sphere != null) r = sphere.radius;
                else if (box != null) r = Mathf.Max(box.size.x, box.size.y) * 0.5f;
                else if (capsule != null) r = Mathf.Max(capsule.radius, capsule.height * 0.5f);
                value = Mathf.Max(value, r * s);
            }
            return value;
        }

        /// <summary>
        /// Removes every component of a kind from a prefab.
        /// </summary>
        static void Strip<T>(GameObject go) where T : Component
        {
            foreach (T c in go.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// Sprites are disabled, not removed, so their components stay on the prefab.
        /// </summary>
        static void HideSprites(GameObject go)
        {
            foreach (exSprite s in go.GetComponentsInChildren<exSprite>(true))
            {
                s.enabled = false;
            }
        }

        /// <summary>
        /// The box is 50 deep on z, so overlaps are decided only by its x and y size.
        /// </summary>
        static void SetBox(GameObject go, Vector2 size, bool trigger)
        {
            foreach (Collider c in go.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(size.x, size.y, 50f);
            box.isTrigger = trigger;
        }

        /// <summary>
        /// Reuses an existing Rigidbody when present. Either way the body ends kinematic and
        /// unaffected by gravity.
        /// </summary>
        static void NeedKinematicBody(GameObject go)
        {
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = go.AddComponent<Rigidbody>();
            }
            body.isKinematic = true;
            body.useGravity = false;
        }

        /// <summary>
        /// Both towers strike with DelugeFx, so BuildEffects must have run before this.
        /// </summary>
        static void BuildStations(BossContext ctx)
        {
            TowerA = BuildTower(ctx, "GrukkTowerA", Tuning.TowerASeat, Tuning.TowerADepth);
            TowerB = BuildTower(ctx, "GrukkTowerB", Tuning.TowerBSeat, Tuning.TowerBDepth);

            //The brake: a saw with its vanilla attacks removed
            Brake = StationTemplates.CloneTrap(ctx, "TrapFloorSawSmall", "GrukkBrake");
            StationTemplates.Reskin(Brake, KitArt.TrapStateClips(Env, "GrukkBrake"), 6);
            StationTemplates.StripAttacks(Brake, Tuning.BrakeCooldown);
            StationTemplates.SetAim(Brake, 0f, false, null, null);
            StationTemplates.SetIndicator(Brake, false);
            OpenBotRanges(Brake);
            NoSolids(ctx, Brake);
            SilenceAction(ctx, Brake);

            //The gallows: a dropper with its vanilla attacks removed
            Gallows = StationTemplates.CloneTrap(ctx, "TrapGenericYellow", "GrukkGallows");
            StationTemplates.Reskin(Gallows, KitArt.TrapStateClips(Env, "GrukkGallows"), 6);
            StationTemplates.StripAttacks(Gallows, Tuning.GallowsCooldown);
            StationTemplates.SetAim(Gallows, 0f, true, null, null, 2.5f);
            StationTemplates.SetIndicator(Gallows, true);
            StationTemplates.SetEnterWhileDisabled(Gallows, true);
            // The gallows loses its BotTrap components entirely, while the brake keeps its own
            // with their ranges opened wide.
            foreach (BotTrap sight in Gallows.GetComponentsInChildren<BotTrap>(true))
            {
                UnityEngine.Object.DestroyImmediate(sight);
            }
            NoSolids(ctx, Gallows);
            SilenceAction(ctx, Gallows);
        }

        /// <summary>
        /// One tower: a spike trap whose action the script fires, striking with DelugeFx and sorted
        /// at its row's depth.
        /// </summary>
        static GameObject BuildTower(BossContext ctx, string name, Vector2 seat, float depth)
        {
            GameObject tower = StationTemplates.CloneTrap(ctx, "TrapFloorSpikes_BelowMedium", name);
            StationTemplates.Reskin(tower, KitArt.TrapStateClips(Env, name), 6);
            StationTemplates.SetAim(tower, 0f, false, null, null);
            StationTemplates.SetCooldown(tower, Tuning.TowerRefill);
            StationTemplates.SetIndicator(tower, false);
            PropTrap trap = tower.GetComponent<PropTrap>();
            // Replaces the trap's damage effects with the single deluge entry.
            Util.Set(trap, "m_attackDamageEffects", new List<DamageEffectData>(){
                KitFx.EffectData(DelugeFx, false, 0f, -seat.y)
            });
            List<AttackData> attacks = Util.Get<List<AttackData>>(trap, "m_attacks");
            if (attacks != null)
            {
                foreach (AttackData attack in attacks)
                {
                    // Each attack's own sound is cleared. The Action state's sound is cleared
                    // separately in SilenceAction.
                    attack.m_sound = null;
                }
            }
            exSprite face = tower.GetComponent<exSprite>();
            if (face != null)
            {
                face.offset = new Vector2(0f, -Tuning.TowerSpriteDrop);
            }
            if (tower.GetComponent<DepthHandler>() == null)
            {
                ctx.Log.Warn(name + ": the vanilla trap has no DepthHandler; its sort offset " + depth + " is not applied");
            }
            KitArt.SetDepthOffset(tower, depth);
            OpenBotRanges(tower);
            NoSolids(ctx, tower);
            SilenceAction(ctx, tower);
            return tower;
        }

        /// <summary>
        /// Clears the sound of a trap's Action state.
        /// </summary>
        static void SilenceAction(BossContext ctx, GameObject trap)
        {
            AnimStateMachine anim = trap.GetComponent<AnimStateMachine>();
            if (anim == null || anim.m_states == null) return;
            foreach (AnimState state in anim.m_states)
            {
                if (state == null || state.m_name != "Action" || state.m_sound == null) continue;
                ctx.Log.Info(trap.name + ": cleared the vanilla Action state sound " + state.m_sound.name);
                state.m_sound = null;
            }
        }

        /// <summary>
        /// Opens every range field of the trap's BotTrap components wide.
        /// </summary>
        static void OpenBotRanges(GameObject trap)
        {
            foreach (BotTrap bot in trap.GetComponentsInChildren<BotTrap>(true))
            {
                Util.Set(bot, "m_rangeEnter", 1000f);
                Util.Set(bot, "m_rangeAttack", 1000f);
                Util.Set(bot, "m_rangeAttackAngle", 1000f);
                Util.Set(bot, "m_rangeAttackTangent", 1000f);
            }
        }

        /// <summary>
        /// Removes a prefab's non-trigger colliders on the blocking layers 9, 24 and 22, and on any
        /// layer that collides with layer 16 or 15.
        /// </summary>
        static void NoSolids(BossContext ctx, GameObject trap)
        {
            foreach (Collider c in trap.GetComponentsInChildren<Collider>(true))
            {
                int layer = c.gameObject.layer;
                // Layer collisions are read from the physics settings at the time this runs. A
                // layer counts when it is not ignored by either layer 16 or layer 15.
                bool kickable = !Physics.GetIgnoreLayerCollision(layer, 16) || !Physics.GetIgnoreLayerCollision(layer, 15);
                // Triggers are always kept. A solid collider is removed when its layer is 9, 24 or
                // 22, or when that layer collides with 16 or 15.
                if (c.isTrigger || (layer != 9 && layer != 24 && layer != 22 && !kickable)) continue;
                ctx.Log.Info(trap.name + ": removed a solid collider on layer " + layer + " (" + c.gameObject.name + ")");
                UnityEngine.Object.DestroyImmediate(c);
            }
        }
    }
}
