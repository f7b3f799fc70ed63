/*
 * Builds every template the Ignis boss fight needs and returns the boss template made from them.
 * Build runs in a fixed order. The cue table comes first, because clip loading takes
 * IgnisCues.ForEvent and every added sound event looks up its cue. Then come the three clip
 * libraries and their rebuilt clips, then the damage effects that the body, the chutes and the
 * mimic point at, then the body, the terrain stations and the mimic. Results stay in static fields
 * that the rest of the boss reads. Only a failed mimic build is caught; any other failure throws
 * out of Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>
    /// Holds static state only; each reference field stays null until Build has run, and a second
    /// Build overwrites them.
    /// </summary>
    internal static class Templates
    {
        /// <summary>
        /// Clip libraries for the dragon's body, for the environment art (mimic, tongue, boulder,
        /// fissure and chute clips) and for tiles; Body is loaded with the small dragon's material,
        /// the other two with the flame column's.
        /// </summary>
        public static ClipLibrary Body, Env, Tiles;
        public static GameObject BodyTemplate, MimicTemplate;
        public static GameObject Fissure, FissureDormant, Chute, ChuteSideDormant;
        public static GameObject BiteFx, TailFx, TongueFx, PoolFx, BoulderFx, SnapFx;
        /// <summary>
        /// A three-frame roar clip that BuildBody adds to the body's animation by hand.
        /// </summary>
        public static exSpriteAnimClip RoarShort;
        public static GameObject BloodSplash;
        public static Room Arena;
        /// <summary>
        /// Message of the exception that stopped the mimic build, or null when the mimic template
        /// was built.
        /// </summary>
        public static string MimicFailed;

        public static GameObject Build(BossContext ctx)
        {
            // Probe.Dump runs before and Probe.Flush after every build step, so each Probe.Note
            // raised by the helpers below is issued between the two.
            Probe.Dump(ctx);
            IgnisCues.Build(ctx);
            Body = ClipLibrary.Load(ctx, "Ignis", KitArt.MaterialOf("EnemySmallDragon"), IgnisCues.ForEvent);
            Env  = ClipLibrary.Load(ctx, "IgnisEnv", KitArt.MaterialOf("TrapFlameColumn"), IgnisCues.ForEvent);
            Tiles= ClipLibrary.Load(ctx, "IgnisTiles", KitArt.MaterialOf("TrapFlameColumn"), IgnisCues.ForEvent);
            // Clip rebuilding must follow the loads, since it indexes the libraries by clip name.
            // It must also precede BuildEffects and BuildBody, which read Env["IgnisTongue"],
            // Body["IgnisBite"] and RoarShort.
            RebuildBodyClips();
            RebuildMimicClips();
            // Effects come before the body, the stations and the mimic, because their specs and
            // trap data take references to BiteFx, TailFx, BoulderFx and SnapFx at that moment.
            BuildEffects(ctx);
            BuildBody(ctx);
            BuildStations(ctx);
            // Reset first, so a repeated Build that succeeds reports mimics as on; on failure the
            // template is nulled and the summary line below reports them as off.
            MimicFailed = null;
            try { BuildMimic(ctx); }
            catch (Exception e)
            {
                MimicFailed = e.Message;
                MimicTemplate = null;
                ctx.Log.Warn("Ignis's mimic mounds could not be built, their spots are plain cold mounds: " + e.Message);
            }
            BloodSplash = Util.Prefab("BloodSplashGenericRandom");
            // The boss template is created on the cloned arena with the boss placed at
            // Layout.BossStart, and its game object, not the IgnisBoss component, is returned.
            Arena = KitArena.CloneColosseum(ctx, "IgnisArena");
            ctx.Log.Info("Ignis templates built (own sounds " + IgnisCues.Own
                + ", mimics " + (MimicFailed == null ? "on" : "off") + ")");
            Probe.Flush(ctx);
            return KitTemplates.CreateBossTemplate<IgnisBoss>(ctx, Arena, Layout.BossStart).gameObject;
        }

        // ---- clips ----------------------------------------------------------

        private static List<exSpriteAnimClip.EventInfo> EventsOf(exSpriteAnimClip clip)
        {
            // Returns a new list even when the clip has no events, so callers can append without a
            // null check; the events in it are the same objects as in the clip.
            return clip.eventInfos == null
                ? new List<exSpriteAnimClip.EventInfo>()
                : new List<exSpriteAnimClip.EventInfo>(clip.eventInfos);
        }

        /// <summary>
        /// Makes a sound event at time t for the cue IgnisCues holds under the job name, so
        /// IgnisCues.Build must have run first.
        /// </summary>
        private static exSpriteAnimClip.EventInfo Snd(float t, string job)
        {
            return KitArt.Sound(t, IgnisCues.Get(job));
        }

        private static void RebuildBodyClips()
        {
            // Both walk variants keep their own events and gain two footstep sounds per cycle, at
            // 0.28 s and 0.70 s.
            foreach (string clip in new[] { "IgnisWalk", "IgnisWalkSmoke" })
            {
                List<exSpriteAnimClip.EventInfo> e = EventsOf(Body[clip]);
                e.Add(Snd(0.280f, "IgnisStep"));
                e.Add(Snd(0.700f, "IgnisStep"));
                Body.Rebuild(clip, null, null, e);
            }

            AddSound(Body, "IgnisBite", 0f, "IgnisBite");
            AddSound(Body, "IgnisTailLash", 0f, "IgnisTail");
            AddSound(Body, "IgnisFirewash", 0.09f, "IgnisWash");
            AddSound(Body, "IgnisGreed", 0f, "IgnisGreed");
            AddSound(Body, "IgnisWallow", 0f, "IgnisWallow");
            AddSound(Body, "IgnisRoar", 0f, "IgnisRoar");

            // The regild clip keeps all its events except any AnimAttack, so playing it triggers
            // no attack, then gains its sound at the start.
            List<exSpriteAnimClip.EventInfo> regild = EventsOf(Body["IgnisRegild"]).Where(e => e.methodName != "AnimAttack").ToList();
            regild.Add(Snd(0f, "IgnisRegild"));
            Body.Rebuild("IgnisRegild", null, null, regild);

            List<exSpriteAnimClip.EventInfo> death = EventsOf(Body["IgnisDeath"]);
            death.Add(Snd(0f, "IgnisDeath"));
            death.Add(Snd(1.290f, "IgnisCollapse"));
            // Death is the only body clip rebuilt with a wrap mode, ClampForever, and it gets a
            // second sound at 1.29 s for the collapse.
            Body.Rebuild("IgnisDeath", null, WrapMode.ClampForever, death);

            // Frames 0, 1 and 2 of the IgnisRoar sheet entry form a separate short clip with the
            // robbed sound at its start; BuildBody adds it to the body's exSpriteAnimation
            // directly.
            RoarShort = Body.Sheet.Clip("IgnisIgnisRoarShort", "IgnisRoar", 6f, WrapMode.Once,
                new[] { Snd(0f, "IgnisRobbed") }, new int[] { 0, 1, 2 });
        }

        private static void RebuildMimicClips()
        {
            // The snap clip keeps its own events and gains input off at 0 s, an attack event at
            // 0.32 s carrying 0, and a sound at 0 s.
            List<exSpriteAnimClip.EventInfo> snap = EventsOf(Env["IgnisMimicSnap"]);
            snap.Add(KitArt.Event(0f, "AnimInputOff"));
            snap.Add(KitArt.Event(0.320f, "AnimAttack", 0));
            snap.Add(Snd(0f, "IgnisMimicSnap"));
            Env.Rebuild("IgnisMimicSnap", null, null, snap);

            AddSound(Env, "IgnisMimicAwake", 0f, "IgnisMimicWake");
            AddSound(Env, "IgnisMimicShuffle", 0f, "IgnisMimicShuffle");
            AddSound(Env, "IgnisMimicGulp", 0f, "IgnisMimicGulp");
        }

        /// <summary>
        /// Appends one sound event at time t to the clip's existing events and rebuilds the clip
        /// with the longer list.
        /// </summary>
        private static void AddSound(ClipLibrary lib, string clip, float t, string job)
        {
            List<exSpriteAnimClip.EventInfo> e = EventsOf(lib[clip]);
            e.Add(Snd(t, job));
            lib.Rebuild(clip, null, null, e);
        }

        // ---- a vanilla trap's clips -----------------------------------------

        private static List<exSpriteAnimClip.EventInfo> CopyEvents(exSpriteAnimClip vanilla,
            Func<exSpriteAnimClip.EventInfo, bool> keep, float maxTime)
        {
            // Copies each kept event into a new EventInfo, so the rebuilt clip shares no event
            // objects with the cloned trap's clip; a null clip or a null event array yields an
            // empty list.
            var e = new List<exSpriteAnimClip.EventInfo>();
            if (vanilla == null || vanilla.eventInfos == null) return e;
            foreach (exSpriteAnimClip.EventInfo he in vanilla.eventInfos)
            {
                if (he == null || !keep(he)) continue;
                // Events later than our clip's length are dropped, with a 0.0001 s margin so an
                // event on the last instant survives float rounding; for a 3.33 s clip, an event
                // at 3.3300 s is kept.
                if (he.time > maxTime + 0.0001f) continue;
                // Every copy gets DontRequireReceiver, so an event whose method no component
                // implements raises no Unity error when sent.
                e.Add(new exSpriteAnimClip.EventInfo
                {
                    time = he.time, methodName = he.methodName, paramType = he.paramType,
                    intParam = he.intParam, floatParam = he.floatParam,
                    stringParam = he.stringParam, objectParam = he.objectParam,
                    msgOptions = SendMessageOptions.DontRequireReceiver
                });
            }
            return e;
        }

        // ---- the effects ----------------------------------------------------

        private static void BuildEffects(BossContext ctx)
        {
            // Each damage effect is cloned from a base prefab, tuned from Tuning, sized to our art
            // and registered with the context under the damage it was tuned with.
            BiteFx = KitFx.CloneDamage(ctx, "DamageDragonBite", "IgnisBiteFx", true);
            KitFx.TuneDamage(BiteFx, Tuning.BiteDamage, 0f, Tuning.BiteKnockback, Tuning.BiteStun);
            FitCollider(BiteFx, Layout.BiteBox, scaleOk: false);
            ctx.RegisterBossDamage(BiteFx, Tuning.BiteDamage);

            // The tail lash takes the minotaur swipe's damage behaviour but shows nothing of its
            // own.
            TailFx = KitFx.CloneDamage(ctx, "MinotaurSwipe", "IgnisTailFx", true);
            KitFx.TuneDamage(TailFx, Tuning.TailDamage, 0f, Tuning.TailKnockback, 0f);
            FitCollider(TailFx, Layout.TailBox, scaleOk: false);
            // The sprite sheet and the quad underneath it both have to go.
            foreach (exSprite sp in TailFx.GetComponentsInChildren<exSprite>(true)) sp.enabled = false;
            foreach (MeshRenderer r in TailFx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
            ctx.RegisterBossDamage(TailFx, Tuning.TailDamage);

            SnapFx = KitFx.CloneDamage(ctx, "DamageDragonBite", "IgnisSnapFx", true);
            KitFx.TuneDamage(SnapFx, Tuning.MimicSnapDamage, 0f, 0.2f, Tuning.MimicSnapStun);
            // The mimic's snap hitbox is an 18 by 14 footprint in world units; FitCollider divides
            // out the collider's scale.
            FitCollider(SnapFx, new Vector2(18f, 14f), scaleOk: false);
            ctx.RegisterBossDamage(SnapFx, Tuning.MimicSnapDamage);

            // The tongue is a flame thrower projectile set to a fixed Tuning.TongueSpeed with zero
            // acceleration and no trail. It has no random start angle or frame, no flip or free
            // rotation, nothing spawned on destroy, a status chance from Tuning.TongueFireChance
            // and a lifetime of Tuning.TongueBackstop.
            TongueFx = KitFx.CloneDamage(ctx, "FlameThrowerProjectile", "IgnisTongueFx", true);
            KitFx.TuneDamage(TongueFx, Tuning.TongueDamage, 0f, Tuning.TongueKnockback, 0f);
            Util.Set(TongueFx.GetComponent<DamageEffect>(), "m_statusChance", Tuning.TongueFireChance);
            // Need throws when the component is missing, and that exception leaves Build, since
            // only the mimic step is guarded.
            ParticleMotion motion = Need<ParticleMotion>(TongueFx);
            Util.Set(motion, "m_speed", new MinMaxRange(Tuning.TongueSpeed));
            Util.Set(motion, "m_accelleration", 0f);
            Util.Set(motion, "m_speedMax", new MinMaxRange(0f));
            Util.Set(motion, "m_trailObject", null);
            Effect fxEffect = Need<Effect>(TongueFx);
            Util.Set(fxEffect, "m_freeRotate", false);
            Util.Set(fxEffect, "m_canFlip", false);
            Util.Set(fxEffect, "m_startAngle", new MinMaxRange(0f));
            Util.Set(fxEffect, "m_startFrame", new MinMaxRange(0f));
            Util.Set(fxEffect, "m_spawnOnDestroy", null);
            KitFx.SetLifetime(TongueFx, Tuning.TongueBackstop, false);
            SwapRootClip(TongueFx, Env["IgnisTongue"]);
            FitCollider(TongueFx, new Vector2(6f, 6f), scaleOk: false);
            TongueFx.AddComponent<IgnisTongue>();
            ctx.RegisterBossDamage(TongueFx, Tuning.TongueDamage);

            PoolFx = KitFx.CloneDamage(ctx, "DFX_Lava", "IgnisPoolFx", true);
            // The pool gets a lifetime of 0 and its picture is hidden like the tail's. What
            // remains is its collider, fitted to PoolW by PoolH and allowed to stretch through
            // scale.
            KitFx.SetLifetime(PoolFx, 0f, false);
            SwapRootClip(PoolFx, Env["IgnisMoundPool"]);
            FitCollider(PoolFx, new Vector2(Layout.PoolW, Layout.PoolH), scaleOk: true);
            foreach (exSprite sp in PoolFx.GetComponentsInChildren<exSprite>(true)) sp.enabled = false;
            foreach (MeshRenderer r in PoolFx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
            var poolEffect = PoolFx.GetComponent<DamageEffect>();
            // The pool keeps the lava effect's own damage; reading it back hands
            // RegisterBossDamage the amount the effect was cloned with.
            float poolDamage = Util.Get<float>(poolEffect, "m_damage");
            ctx.RegisterBossDamage(PoolFx, poolDamage);

            // The boulder is the chutes' projectile: FinishChute places it in each chute's first
            // attack effect.
            BoulderFx = KitFx.CloneDamage(ctx, "DFXTrapProjectile1", "IgnisBoulderFx", true);
            KitFx.TuneDamage(BoulderFx, Tuning.BoulderDamage, 0f, Tuning.BoulderKnockback, Tuning.BoulderStun);
            ParticleMotion boulderMotion = Need<ParticleMotion>(BoulderFx);
            Util.Set(boulderMotion, "m_speed", new MinMaxRange(Tuning.BoulderSpeed));
            Util.Set(boulderMotion, "m_accelleration", 0f);
            Util.Set(boulderMotion, "m_speedMax", new MinMaxRange(0f));
            Util.Set(boulderMotion, "m_trailObject", null);
            KitFx.SetLifetime(BoulderFx, Tuning.BoulderLife, false);
            SwapRootClip(BoulderFx, Env["IgnisBoulder"]);
            FitCollider(BoulderFx, new Vector2(12f, 12f), scaleOk: false);
            // The shadow is a child without its own animation.
            foreach (Transform child in BoulderFx.transform)
            {
                // A direct child with a sprite but no animation of its own gets the first frame of
                // IgnisBoulderShadow; animated children are left alone, and deeper descendants are
                // not visited.
                exSprite sp = child.GetComponent<exSprite>();
                if (sp != null && child.GetComponent<exSpriteAnimation>() == null)
                {
                    int[] sf = Env.Sheet.Frames("IgnisBoulderShadow");
                    sp.SetSprite(Env.Sheet.Atlas, sf[0], true);
                }
            }
            BoulderFx.AddComponent<IgnisBoulder>();
        }

        /// <summary>Points an effect's own clip at our art.</summary>
        private static void SwapRootClip(GameObject fx, exSpriteAnimClip clip)
        {
            // Without an exSpriteAnimation on the root nothing is changed, not even the Effect or
            // the sprite, and the case is only noted.
            var anim = fx.GetComponent<exSpriteAnimation>();
            if (anim == null)
            {
                Probe.Note(fx.name + ": no exSpriteAnimation on its root, its vanilla picture stays");
                return;
            }
            // The animation list is replaced outright, so the clone holds our clip and no other.
            anim.animations = new List<exSpriteAnimClip> { clip };
            anim.defaultAnimation = clip;

            var effect = fx.GetComponent<Effect>();
            if (effect != null)
            {
                Util.Set(effect, "m_animationDefault", clip);
                // The Effect's default animation points at the clip as well, and its angle
                // animations are emptied, so no angle-keyed clip of the cloned effect stays on it.
                Util.Set(effect, "m_angleAnimations", new List<AnimAngle>());
            }
            var spr = fx.GetComponent<exSprite>();
            // The sprite is centred and shows the clip's first frame at once; a clip without
            // frames leaves the sprite as it was.
            if (spr != null && clip.frameInfos.Count > 0)
            {
                spr.anchor = exPlane.Anchor.MidCenter;
                spr.offset = Vector2.zero;
                spr.SetSprite(clip.frameInfos[0].atlas, clip.frameInfos[0].index, true);
            }
        }

        /// <summary>Resizes whatever collider the effect has to the art's own footprint.</summary>
        internal static void FitCollider(GameObject fx, Vector2 size, bool scaleOk)
        {
            // The root's collider is used first, then the first one among the children, inactive
            // ones included; finding none throws.
            Collider c = fx.GetComponent<Collider>()
                      ?? fx.GetComponentsInChildren<Collider>(true).FirstOrDefault();
            if (c == null) throw new InvalidOperationException(fx.name + " has no collider");
            var box = c as BoxCollider;
            if (box != null)
            {
                // Box size is in the collider's local units, so the wanted world size is divided
                // by the absolute lossy scale, kept away from zero. A wanted 18 by 14 with lossy
                // scale (2, -2, 1) gives a box of 9 by 7, and the box keeps its z depth.
                Vector3 ls = c.transform.lossyScale;
                box.size = new Vector3(size.x / Mathf.Max(0.0001f, Mathf.Abs(ls.x)),
                                       size.y / Mathf.Max(0.0001f, Mathf.Abs(ls.y)),
                                       box.size.z);
                return;
            }
            var sphere = c as SphereCollider;
            if (sphere != null)
            {
                // A sphere can only be round. When scaling is allowed and width and height differ
                // by more than 0.5, the whole effect is scaled instead: radius 5 and a 40 by 20
                // footprint give localScale (4, 2, 1), with the radius unchanged.
                if (scaleOk && Mathf.Abs(size.x - size.y) > 0.5f && sphere.radius > 0.0001f)
                {
                    fx.transform.localScale = new Vector3(size.x / (2f * sphere.radius),
                                                          size.y / (2f * sphere.radius), 1f);
                    return;
                }
                // Otherwise the sphere takes the smaller side as its diameter, so a 40 by 20
                // footprint gives radius 10.
                sphere.radius = Mathf.Min(size.x, size.y) * 0.5f;
                return;
            }
            var cap = c as CapsuleCollider;
            if (cap != null)
            {
                // Direction 0 lies along x and 1 along y. The radius is half the other side and
                // the height is the larger side, so an x capsule for 30 by 10 becomes radius 5,
                // height 30. Direction 2 falls through to the scale case and the round case, as
                // for the sphere.
                if (cap.direction == 0) { cap.radius = size.y * 0.5f; cap.height = Mathf.Max(size.x, size.y); return; }
                if (cap.direction == 1) { cap.radius = size.x * 0.5f; cap.height = Mathf.Max(size.x, size.y); return; }
                if (scaleOk && cap.radius > 0.0001f)
                {
                    fx.transform.localScale = new Vector3(size.x / (2f * cap.radius),
                                                          size.y / (2f * cap.radius), 1f);
                    return;
                }
                cap.radius = Mathf.Min(size.x, size.y) * 0.5f;
                return;
            }
            // Any other collider type stays as cloned and is only noted, without throwing.
            Probe.Note(fx.name + ": collider " + c.GetType().Name + " left at its vanilla size");
        }

        /// <summary>
        /// Returns the root's component or throws naming the object and the missing type; children
        /// are not searched.
        /// </summary>
        private static T Need<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            if (c == null) throw new InvalidOperationException(go.name + " has no " + typeof(T).Name);
            return c;
        }

        // ---- the body -------------------------------------------------------

        private static void BuildBody(BossContext ctx)
        {
            // The attack node sits at the mouth. The effects' y offsets below are taken relative
            // to its height while x offsets are used as laid out: for example, BiteFx at y 20 with
            // the node at y 12 gives the bite effect 8.
            Vector2 mouth = Layout.AttackNode;

            // The body takes only magical weapon damage, capped per hit at Tuning.MaxDamagePerHit.
            // It has a capsule lying along x, no knockback speed and no die sound.
            BodySpec spec = new BodySpec
            {
                Clips = Body,
                Idle = "IgnisIdle", Run = "IgnisWalk", Dead = "IgnisDeath", Statue = "IgnisStatue",
                HealthMax = Tuning.HealthMax, Resistance = 1f, VulnerableMult = 1f, MaxDamagePerHit = Tuning.MaxDamagePerHit,
                AllowedDamage = eAllowedDamageSource.MAGICAL_WEAPON,
                Attacks = new List<AttackData>
                {
                    KitFx.Attack(Body["IgnisBite"], cooldown: 0.050f, botInner: 0f, botOuter: 40f),
                    KitFx.Attack(Body["IgnisTailLash"], cooldown: 0.050f, botInner: 0f, botOuter: 55f)
                },
                Effects = new List<DamageEffectData>
                {
                    KitFx.EffectData(BiteFx, false, Layout.BiteFx.x, Layout.BiteFx.y - mouth.y),
                    KitFx.EffectData(TailFx, false, Layout.TailFx.x, Layout.TailFx.y - mouth.y)
                },
                CapsuleDirection = 0, CapsuleRadius = Layout.CapsuleRadius, CapsuleHeight = 28f,
                CapsuleCenter = new Vector3(0f, Layout.CapsuleCentreY, 0f),
                DieSound = null,
                AttackSpawnNode = mouth,
                KnockbackSpeed = 0f,
                Speed = Tuning.WalkSpeed,
                Mass = Tuning.Mass
            };

            // After CloneBody, the fields the spec does not cover are set: no effects spawned on
            // being hit, a bot target chance of 1, and equal forward and reverse acceleration.
            BodyTemplate = KitBodies.CloneBody(ctx, "EnemySmallDragon", "IgnisBody", spec);
            Player p = BodyTemplate.GetComponent<Player>();
            Util.Set(p, "m_spawnOnHit", new DamageEffectData[0]);
            Util.Set(p, "m_botTargetChance", 1f);
            PlayerMovement pm = BodyTemplate.GetComponent<PlayerMovement>();
            Util.Set(pm, "m_acceleration", Tuning.Acceleration);
            Util.Set(pm, "m_accelerationReverse", Tuning.Acceleration);

            FitHitZone(BodyTemplate, Layout.HitZoneSize, Layout.HitZoneCentre);

            // An AudioCueSource is added only when the clone lacks one, so the body never ends up
            // with two.
            if (BodyTemplate.GetComponent<AudioCueSource>() == null) BodyTemplate.AddComponent<AudioCueSource>();
            BodyTemplate.AddComponent<IgnisBodyEvents>();
            // RoarShort is added here because it was made outside the Body library's rebuilds.
            BodyTemplate.GetComponent<exSpriteAnimation>().AddAnimation(RoarShort);

            // The single-capsule check runs last, so a clone with none or several capsules on its
            // root throws after BodyTemplate is already assigned.
            CapsuleCollider[] col = BodyTemplate.GetComponents<CapsuleCollider>();
            if (col.Length != 1) throw new InvalidOperationException("EnemySmallDragon: expected one capsule on the root");
        }

        internal static void FitHitZone(GameObject body, Vector2 size, Vector2 centre)
        {
            // Only a direct child named HitZone is found; a missing child, or a child without a
            // BoxCollider, throws.
            Transform hz = body.transform.Find("HitZone");
            if (hz == null) throw new InvalidOperationException(body.name + " has no HitZone child");
            var box = hz.GetComponent<BoxCollider>();
            if (box == null) throw new InvalidOperationException(body.name + ": HitZone has no BoxCollider");
            // The box is centred on its child and sized through the child's scale, so the position
            // set below alone places the zone, and a box size near zero counts as 1. A 1 by 1 box
            // and a 40 by 30 zone give scale (40, 30); a z scale of 0 becomes 64 and any other z
            // is kept.
            box.center = Vector3.zero;
            float sx = Mathf.Abs(box.size.x) > 0.0001f ? box.size.x : 1f;
            float sy = Mathf.Abs(box.size.y) > 0.0001f ? box.size.y : 1f;
            hz.localScale = new Vector3(size.x / sx, size.y / sy,
                                        hz.localScale.z == 0f ? 64f : hz.localScale.z);
            hz.localPosition = new Vector3(centre.x, centre.y, hz.localPosition.z);
        }

        // ---- the terrain ----------------------------------------------------

        private static void BuildStations(BossContext ctx)
        {
            // The Env action clips are rebuilt before both fissures and both chutes are reskinned
            // from Env, so all four clones use the rebuilt events.
            Fissure = StationTemplates.CloneTrap(ctx, "TrapFlameColumn", "IgnisFissure");
            // Fissure events are copied from the flame column's action clip and cut at our clip's
            // length, keeping everything except AnimSound events without an object.
            List<exSpriteAnimClip.EventInfo> fissureEvents = CopyEvents(VanillaAction(Fissure),
                e => e.methodName != "AnimSound" || e.objectParam != null, Env.Length("IgnisFissure_action"));
            int attacks = fissureEvents.Count(e => e.methodName == "AnimAttack");
            // Exactly 24 attack events must survive the cut, or the build throws with the count
            // found.
            if (attacks != 24)
                throw new InvalidOperationException("TrapFlameColumn's action clip has " + attacks + " AnimAttack events in our 3.33 s (expected 24, Art.ini:3442)");
            Env.Rebuild("IgnisFissure_action", null, null, fissureEvents);
            FissureDormant = StationTemplates.CloneTrap(ctx, "TrapFlameColumn", "IgnisFissureDormant");
            FinishFissure(Fissure, false);
            FinishFissure(FissureDormant, true);

            // The eject sound is cued at the instant of the chute's attack.
            Chute = StationTemplates.CloneTrap(ctx, "TrapProjectileSingleCentral", "IgnisChute");
            ChuteSideDormant = StationTemplates.CloneTrap(ctx, "TrapProjectileSingleCentral", "IgnisChuteSideDormant");
            exSpriteAnimClip chuteAction = VanillaAction(Chute);
            foreach (string chuteClip in new[] { "IgnisChute", "IgnisChuteSide" })
            {
                // Both chute clips are built from the same cloned Chute's action clip and keep
                // only its AnimAttack events up to their own length. Exactly one must remain, and
                // the launch sound is placed at that same time.
                List<exSpriteAnimClip.EventInfo> ce = CopyEvents(chuteAction, e => e.methodName == "AnimAttack", Env.Length(chuteClip + "_action"));
                if (ce.Count != 1) throw new InvalidOperationException("TrapProjectileSingleCentral's action clip has "
                    + ce.Count + " AnimAttack events (expected 1 at 0.1 s, Art.ini:9266)");
                ce.Add(Snd(ce[0].time, "IgnisBoulderLaunch"));
                Env.Rebuild(chuteClip + "_action", null, null, ce);
            }
            FinishChute(Chute, "IgnisChute", false, Layout.ChuteAim, Layout.ChuteRange, Layout.ChuteFxOffsetY);
            FinishChute(ChuteSideDormant, "IgnisChuteSide", true, Layout.ChuteSideAim, Layout.ChuteSideRange, Layout.ChuteFxOffsetY);
        }

        private static exSpriteAnimClip VanillaAction(GameObject trapGo)
        {
            // The trap's first attack entry supplies the action clip; a trap with no attacks, or
            // with no front animation, throws.
            var data = Util.Get<List<AttackData>>(trapGo.GetComponent<PropTrap>(), "m_attacks");
            if (data == null || data.Count < 1 || data[0].m_animationFront == null)
                throw new InvalidOperationException(trapGo.name + ": the vanilla trap has no action clip");
            return data[0].m_animationFront;
        }

        private static Dictionary<string, exSpriteAnimClip> StateClips(string kind, bool dormantArt)
        {
            Dictionary<string, exSpriteAnimClip> clips = KitArt.TrapStateClips(Env, kind);
            // Dormant stations show the kind's _dormant clip in the greyedOut state instead of
            // what TrapStateClips gives.
            if (dormantArt) clips["greyedOut"] = Env[kind + "_dormant"];
            return clips;
        }

        /// <summary>
        /// Both fissures get the same cooldown, a cue source and a FlameRelay; only their greyedOut
        /// art differs.
        /// </summary>
        private static void FinishFissure(GameObject go, bool dormantArt)
        {
            StationTemplates.Reskin(go, StateClips("IgnisFissure", dormantArt), 6);
            exSprite sp = go.GetComponent<exSprite>();
            sp.anchor = exPlane.Anchor.MidCenter;
            sp.offset = Vector2.zero;
            Transform trapBody = go.transform.Find("Body");
            if (trapBody != null) trapBody.gameObject.SetActive(false);
            else Probe.Note("TrapFlameColumn has no Body child");
            StationTemplates.SetCooldown(go, Tuning.FissureCooldown);
            if (go.GetComponent<AudioCueSource>() == null) go.AddComponent<AudioCueSource>();
            go.AddComponent<FlameRelay>();
        }

        private static void FinishChute(GameObject go, string kind, bool dormantArt, float aim, Vector2 range, float mouthY)
        {
            StationTemplates.Reskin(go, StateClips(kind, dormantArt), 6);
            // A rock, not a smoke puff.
            var data = Util.Get<List<DamageEffectData>>(go.GetComponent<PropTrap>(), "m_attackDamageEffects");
            // The cloned trap's first attack effect is swapped for BoulderFx and raised by mouthY;
            // any other entries stay as they were.
            if (data == null || data.Count < 1) throw new InvalidOperationException(go.name + " has no attack effect");
            data[0].m_object = BoulderFx;
            data[0].m_offsetY = new MinMaxRange(mouthY);
            // The chute and the side chute differ only in kind, dormant art, aim and range; they
            // share mouthY and the chute cooldown.
            StationTemplates.SetAim(go, aim, true, null, range, 7.5f);
            StationTemplates.SetCooldown(go, Tuning.ChuteCooldown);
            if (go.GetComponent<AudioCueSource>() == null) go.AddComponent<AudioCueSource>();
            go.AddComponent<ChuteRelay>();
        }

        // ---- the mimic ------------------------------------------------------

        private static void BuildMimic(BossContext ctx)
        {
            string baseName = "EnemyFodderDemonMouth";
            // When the demon mouth prefab is not loaded, the fodder named in the first player
            // setup is used instead. A null or unloaded name throws, which Build catches and
            // records in MimicFailed.
            if (Util.Prefab(baseName) == null) baseName = SetupFodderName();
            if (baseName == null || Util.Prefab(baseName) == null)
                throw new InvalidOperationException("no fodder body prefab is loaded");

            // The mimic's attack node, capsule centre and seat all sit at MoundArtLift, and the
            // snap effect's y is taken relative to it, as the body's effects are to the mouth.
            Vector2 node = new Vector2(0f, Layout.MoundArtLift);
            // Idle, run and death all use the idle clip, and the max damage per hit is 0, where
            // the body uses a tuned cap.
            BodySpec spec = new BodySpec
            {
                Clips = Env,
                Idle = "IgnisMimicIdle", Run = "IgnisMimicIdle", Dead = "IgnisMimicIdle",
                Statue = "IgnisMimicStatue",
                HealthMax = Tuning.MimicHealth, Resistance = 1f, MaxDamagePerHit = 0f,
                AllowedDamage = eAllowedDamageSource.MAGICAL_WEAPON,
                Attacks = new List<AttackData> { KitFx.Attack(Env["IgnisMimicSnap"], cooldown: Tuning.MimicSnapCooldown, botInner: 0f, botOuter: 20f) },
                Effects = new List<DamageEffectData>
                {
                    KitFx.EffectData(SnapFx, false, Layout.MimicSnapFx.x, Layout.MimicSnapFx.y - node.y)
                },
                CapsuleDirection = 0, CapsuleRadius = Layout.MimicCapsuleRadius, CapsuleHeight = Layout.MimicCapsuleHeight,
                CapsuleCenter = new Vector3(0f, Layout.MoundArtLift, 0f),
                AttackSpawnNode = node,
                KnockbackSpeed = 0f, Speed = Tuning.MimicSpeed, Mass = 200f
            };

            MimicTemplate = KitBodies.CloneBody(ctx, baseName, "IgnisMimicBody", spec);
            Player p = MimicTemplate.GetComponent<Player>();
            Util.Set(p, "m_spawnOnHit", new DamageEffectData[0]);
            // Bot target chance is 0 here, where the body uses 1.
            Util.Set(p, "m_botTargetChance", 0f);
            FitHitZone(MimicTemplate, Layout.MimicHitZone, new Vector2(0f, Layout.MimicHitZoneY));

            // Without shared trap data carrying an actionable indicator, the fodder has none,
            // so it is taken from the flame column trap.
            PropFodder pf = MimicTemplate.GetComponent<PropFodder>();
            if (pf == null) pf = MimicTemplate.AddComponent<PropFodder>();
            // Only a fodder without shared trap data borrows the flame column's, and the borrowed
            // data must carry an actionable indicator or the mimic build throws.
            if (Util.Get<PropTrapData>(pf, "m_sharedData") == null)
            {
                GameObject trapGo = Util.Prefab("TrapFlameColumn");
                PropTrapData trapData = trapGo != null
                    ? Util.Get<PropTrapData>(trapGo.GetComponent<PropTrap>(), "m_sharedData") : null;
                if (trapData == null || trapData.m_actionableIndicator == null)
                    throw new InvalidOperationException("no PropTrapData with an actionable indicator for the mimic's PropFodder");
                Util.Set(pf, "m_sharedData", trapData);
            }
            Util.Set(pf, "m_actionableIndicatorOffset", 26f);

            // The seat is a trigger box on a new child at MoundArtLift, sized from
            // Layout.MimicTrigger with a depth of 150; SetParent with false keeps the local values
            // set here.
            var seat = new GameObject("IgnisMimicSeat");
            seat.layer = 20;
            seat.transform.SetParent(MimicTemplate.transform, false);
            seat.transform.localPosition = new Vector3(0f, Layout.MoundArtLift, 0f);
            var box = seat.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(Layout.MimicTrigger.x, Layout.MimicTrigger.y, 150f);
            if (MimicTemplate.GetComponent<AudioCueSource>() == null) MimicTemplate.AddComponent<AudioCueSource>();
            MimicTemplate.AddComponent<IgnisMimic>();
        }

        /// <summary>The fodder prefab's name, read from the first player setup.</summary>
        private static string SetupFodderName()
        {
            // Any exception while reading the singleton or its field is noted and turns into null,
            // so the caller then throws that no fodder prefab is loaded.
            try
            {
                var sys = Singleton<SystemPlayers>.Get;
                PlayerSetup[] ps = sys != null ? Util.Get<PlayerSetup[]>(sys, "m_playerSetup") : null;
                if (ps != null && ps.Length > 0 && ps[0] != null && ps[0].m_fodder != null)
                    return ps[0].m_fodder.name;
            }
            catch (Exception e) { Probe.Note("player setup fodder: " + e.Message); }
            return null;
        }
    }
}
