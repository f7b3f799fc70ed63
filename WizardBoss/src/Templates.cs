/*
 * Builds every template the Vael fight uses, once, and stores each in a public static field. Build
 * runs a fixed order where later steps read earlier results. The sound cues are mapped before the
 * clip sound events name them. The body clips load before the double copies their frame counts and
 * rates. The effect art comes from EnvArt.Build before ReskinFx reads EnvArt.Fx, and StoneDust and
 * StoneBoltFx exist before the gargoyles point their attack at the bolt. The arena and the
 * finished body feed the boss template that Build returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Vael's fighting parts: the body and its clips, the double's art strips, the spell effects (bolt, mote, nova, pulse,
    /// swap and the gargoyle stone bolt), the stone dust slow, the brazier, the orrery, both gargoyles and the arena.
    /// </summary>
    internal static class Templates
    {
        /// <summary>
        /// Every vanilla prefab Build clones or reads without a fallback; the smoke, dotted line
        /// and shadow prefabs are missing from this list because Build only warns when they are not
        /// loaded.
        /// </summary>
        public static readonly string[] RequiredPrefabs =
        {
            "EnemySkeletonMage", "DFX_skelMageNewProjectile", "Shockwave", "DFX_Gargoyle_Projectile3",
            "StatusGhoulGooSlowed", "TrapFloorSpikes_BelowMedium", "TrapProjectileSingle", "TrapProjectileSingleCentral",
        };
        /// <summary>
        /// The frame-size check in Build walks these clips, so each must exist in the library;
        /// "Statue" has no field of its own and reaches the body only through BodySpec.Statue.
        /// </summary>
        public static readonly string[] BodyClips =
        {
            "Idle", "Float", "Bolt", "BlinkOut", "BlinkIn", "Channel", "Release", "Backlash", "Stunned",
            "Recover", "Recite", "Death", "Statue",
        };

        // The body.
        public static ClipLibrary Clips;
        /// <summary>
        /// Assigned from Clips after the Rebuild calls, so they hold whatever clip the library has
        /// for each name at that point.
        /// </summary>
        public static exSpriteAnimClip Idle, Float, Bolt, BlinkOut, BlinkIn, Channel, Release, Backlash, Stunned,
            Recover, Recite, Death;
        /// <summary>
        /// Stays null when the strips are missing or fail to load; the build log then reports the
        /// double as "tinted" instead of "drawn".
        /// </summary>
        public static KitArt.Sheet DoubleSheet;
        public static exSpriteAnimClip DoubleChannel, DoubleBlinkIn;
        public static GameObject Body;

        // The stations.
        public static GameObject Brazier, Orrery, GargoyleL, GargoyleR;

        // The spell effects.
        public static GameObject BoltFx, MoteFx, NovaFx, PulseFx, SwapFx, StoneBoltFx;
        /// <summary>
        /// Both loop at 10 fps from the effect sheet; MoteClip replaces every clip of the mote
        /// effect.
        /// </summary>
        public static exSpriteAnimClip MoteClip, MoteFlareClip;

        // The gargoyle bolt's slow.
        public static Status StoneDust;

        public static GameObject Smoke, DottedLine;

        /// <summary>
        /// Set first thing in Build so later code can reach the same context.
        /// </summary>
        public static BossContext Ctx;

        // ---------------------------------------------------------------------------------------------------------
        // Composite

        public static GameObject Build(BossContext ctx)
        {
            Ctx = ctx;
            KitLog log = ctx.Log;
            // Runs before the clip sound events below, because KitArt.Sound reads the VaelCues
            // values this mapping fills in.
            VaelCues.Map(KitSounds.Build(ctx, Sounds.Cues, ctx.Holder), log);

            Clips = ClipLibrary.Load(ctx, "Vael", KitArt.MaterialOf("EnemySkeletonMage"), _ => null);
            // The canvas size comes from the clips json and every frame's original size must match
            // it. For example, a 96x128 frame against a json that says 96x96 stops the build with
            // a FormatException naming both sizes.
            BodyCanvas(ctx, out int width, out int height);
            foreach (string clip in BodyClips) foreach (exSpriteAnimClip.FrameInfo frame in Clips[clip].frameInfos)
            {
                exAtlas.Element element = frame.atlas.elements[frame.index];
                if (element.originalWidth != width || element.originalHeight != height)
                    throw new FormatException($"Vael.{clip}.png frames are {element.originalWidth}x{element.originalHeight}, clips.json says {width}x{height}");
            }

            // Each Rebuild here only adds sound events at the given times; Death gets two, the
            // death cue at 0 and the staff fall later in the clip.
            Clips.Rebuild("Bolt", null, null, new[] { KitArt.Sound(0.2f, VaelCues.Bolt) }, null);
            Clips.Rebuild("BlinkOut", null, null, new[] { KitArt.Sound(0.07f, VaelCues.BlinkOut) }, null);
            Clips.Rebuild("BlinkIn", null, null, new[] { KitArt.Sound(0f, VaelCues.BlinkIn) }, null);
            Clips.Rebuild("Release", null, null, new[] { KitArt.Sound(0.3f, VaelCues.Release) }, null);
            Clips.Rebuild("Backlash", null, null, new[] { KitArt.Sound(0f, VaelCues.Backlash) }, null);
            Clips.Rebuild("Recite", null, null, new[] { KitArt.Sound(0f, VaelCues.Recite) }, null);
            Clips.Rebuild("Death", null, null,
                new[] { KitArt.Sound(0f, VaelCues.Death), KitArt.Sound(0.6786f, VaelCues.StaffFall) }, null);
            Idle = Clips["Idle"];
            Float = Clips["Float"];
            Bolt = Clips["Bolt"];
            BlinkOut = Clips["BlinkOut"];
            BlinkIn = Clips["BlinkIn"];
            Channel = Clips["Channel"];
            Release = Clips["Release"];
            Backlash = Clips["Backlash"];
            Stunned = Clips["Stunned"];
            Recover = Clips["Recover"];
            Recite = Clips["Recite"];
            Death = Clips["Death"];

            // The projectile material is optional: on any failure EnvArt.Build gets null and the
            // log says the bolt recolours fall back to the trap material.
            Material projectileMaterial = null;
            try
            {
                projectileMaterial = KitArt.MaterialOf("DFX_skelMageNewProjectile");
            }
            catch (Exception e)
            {
                log.Warn($"Vael: no projectile material ({e.Message}), the bolt recolours use the trap material");
            }
            EnvArt.Build(ctx, KitArt.MaterialOf("TrapProjectileSingle"), projectileMaterial, VaelCues.GargoyleSpit);
            BuildDouble(ctx);

            // Judging by ShockwaveClone's parameter names, TuneDamage takes damage first and
            // knockback third, so the bolt deals 1 with 0.7 knockback.
            BoltFx = KitFx.CloneDamage(ctx, "DFX_skelMageNewProjectile", "VaelBoltFx", true);
            KitFx.TuneDamage(BoltFx, 1f, 0f, 0.7f, 0f);
            ReskinFx(BoltFx, "VaelBolt", null, log);
            ReskinTrail(ctx, BoltFx, "VaelBoltTrail", "VaelBoltParticle", log);

            // The mote gets its own fixed looping clip, no trail, no destroy-on-hit and no wall
            // contacts. It stays until its 3.5 s lifetime ends instead of vanishing on the first
            // hit or wall.
            MoteFx = KitFx.CloneDamage(ctx, "DFX_skelMageNewProjectile", "VaelMoteFx", true);
            KitFx.TuneDamage(MoteFx, 1f, 0.6f, 0.6f, 0f);
            MoteClip = EnvArt.Fx.Clip("VaelMote", "VaelMote", 10f, WrapMode.Loop, null, null);
            MoteFlareClip = EnvArt.Fx.Clip("VaelMoteFlare", "VaelMoteFlare", 10f, WrapMode.Loop, null, null);
            ReskinFx(MoteFx, null, MoteClip, log);
            DamageEffect moteDamage = MoteFx.GetComponent<DamageEffect>();
            // Both the effect and each contact entry carry their own destroy flag, so both are
            // cleared; null contact entries are skipped.
            moteDamage.m_destroyOnHit = false;
            foreach (ContactData contact in moteDamage.m_contactData)
                if (contact != null) contact.m_destroyOnHit = false;
            KitFx.SetLifetime(MoteFx, 3.5f, false);
            NullTrail(MoteFx);
            StripContactLayers(MoteFx, Layers.WallsMask, log);

            // The arguments are damage, knockback and x/y scale; for example the nova hits for 1.5
            // with 1.2 knockback at 1.33 by 1.1 size.
            NovaFx = ShockwaveClone(ctx, "VaelNovaFx", 1.5f, 1.2f, 1.33f, 1.1f, log);
            PulseFx = ShockwaveClone(ctx, "VaelPulseFx", 1f, 2f, 0.93f, 0.78f, log);
            SwapFx = ShockwaveClone(ctx, "VaelSwapFx", 1f, 1f, 0.4f, 0.35f, log);

            // StoneDust must exist before the stone bolt's damage effect is pointed at it below.
            StoneDust = BuildStoneDust(ctx, log);
            StoneBoltFx = KitFx.CloneDamage(ctx, "DFX_Gargoyle_Projectile3", "VaelStoneBoltFx", true);
            KitFx.TuneDamage(StoneBoltFx, 1f, 0f, 0.3f, 0f);
            DamageEffect stoneDamage = StoneBoltFx.GetComponent<DamageEffect>();
            Util.Set(stoneDamage, "m_status", StoneDust);
            // A chance of 1 applies the slow on every stone bolt hit.
            Util.Set(stoneDamage, "m_statusChance", 1f);
            ReskinFx(StoneBoltFx, "VaelStoneBolt", null, log);
            ReskinTrail(ctx, StoneBoltFx, "VaelStoneTrail", "VaelStoneBoltParticle", log);
            StripContactLayers(StoneBoltFx, 16777216, log);

            // Either may be null when its prefab is not loaded.
            Smoke = Optional("FX_PriestessTeleportSmokeDropper", log);
            DottedLine = Optional("FX_DottedLineDropper", log);

            Body = KitBodies.CloneBody(ctx, "EnemySkeletonMage", "VaelBody", new BodySpec
            {
                Clips = Clips,
                Idle = "Idle",
                Run = "Float",
                Dead = "Death",
                Statue = "Statue",
                HealthMax = 45f,
                Resistance = 4f,
                VulnerableMult = 6f,
                MaxDamagePerHit = 6f,
                AllowedDamage = eAllowedDamageSource.Hero,
                Speed = 100f,
                Mass = 600f,
                KnockbackSpeed = 0f,
                DieSound = null,
                AttackSpawnNode = Vector2.zero,
                Attacks = new List<AttackData>(),
                Effects = new List<DamageEffectData>(),
                CapsuleDirection = 0,
                CapsuleRadius = 5f,
                CapsuleHeight = 14f,
                CapsuleCenter = new Vector3(0f, 2.5f, 0f),
                HitZoneScale = new Vector3(22f, 48f, 64f),
                HitZonePos = new Vector3(0f, 24f, 0f),
                SpriteOffset = Vector2.zero,
            });
            PlayerMovement movement = Body.GetComponent<PlayerMovement>();
            // Set by field name through Util.Set on the cloned body's movement component.
            Util.Set(movement, "m_deceleration", 2000f);
            Util.Set(movement, "m_friction", 2000f);
            EnsureCueSource(Body);
            SetShadow(Body, "ShadowLarge", log);
            // Added after the clone, so it is part of the body template and every copy made from
            // it.
            Body.AddComponent<VaelContactProbe>();

            // The brazier uses very wide bot ranges (1000/1000), while the gargoyles use 170/87.
            Brazier = StationTemplates.CloneTrap(ctx, "TrapFloorSpikes_BelowMedium", "VaelBrazier");
            StationTemplates.Reskin(Brazier, EnvArt.BrazierStates, 6);
            StationTemplates.StripAttacks(Brazier, 1.2f);
            StationTemplates.SetIndicator(Brazier, false);
            SetBotRanges(Brazier, 1000f, 1000f, log);

            Orrery = StationTemplates.CloneTrap(ctx, "TrapProjectileSingle", "VaelOrrery");
            StationTemplates.Reskin(Orrery, EnvArt.OrreryStates, 6);
            StationTemplates.StripAttacks(Orrery, 1f);
            // Only the orrery is set to allow entering while disabled.
            StationTemplates.SetEnterWhileDisabled(Orrery, true);
            StationTemplates.SetIndicator(Orrery, false);

            // Runs after StoneBoltFx is built, because BuildGargoyle points each gargoyle's first
            // attack effect at it.
            GargoyleR = BuildGargoyle(ctx, "VaelGargoyleR", EnvArt.GargoyleRStates, log);
            GargoyleL = BuildGargoyle(ctx, "VaelGargoyleL", EnvArt.GargoyleLStates, log);
            // Solid wall, prop and wall-base colliders go from all four stations; triggers stay.
            foreach (GameObject station in new[] { Brazier, Orrery, GargoyleR, GargoyleL })
                RemoveSolids(station, log);

            Room arena = KitArena.CloneColosseum(ctx, "VaelArena");
            Transform backWall = arena.transform.Find("BackWallArt");
            // A missing BackWallArt child only warns, and the vanilla back wall stays visible.
            if (backWall != null)
                backWall.gameObject.SetActive(false);
            else
                log.Warn("Vael: the Colosseum has no BackWallArt child; its vanilla back wall may draw over VaelBackWall");

            log.Info("Vael built: " + (VaelCues.Own ? "own sounds" : "vanilla fallback sounds") + ", double "
                + (DoubleSheet != null ? "drawn" : "tinted"));
            return KitTemplates.CreateBossTemplate<VaelBoss>(ctx, arena, Geo.BossStart).gameObject;
        }

        // ---------------------------------------------------------------------------------------------------------
        // Body, clips

        /// <summary>
        /// The "Vael" pose canvas dims: every clip in the clips json must give the same width and height.
        /// </summary>
        private static void BodyCanvas(BossContext ctx, out int width, out int height)
        {
            // Scans the text with regexes instead of parsing JSON, so every integer "w" or "h"
            // anywhere in the file counts. For example, all clips at w 96 and h 128 give one value
            // each and pass. A second width, or no "w" key at all, gives a count other than 1 and
            // throws.
            string json = ctx.Assets.Text("Vael.clips.json");
            var widths = new HashSet<int>(Regex.Matches(json, "\"w\"\\s*:\\s*(\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            var heights = new HashSet<int>(Regex.Matches(json, "\"h\"\\s*:\\s*(\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            if (widths.Count != 1 || heights.Count != 1) throw new FormatException($"Vael.clips.json must give every clip the same \"w\" and \"h\" (found w {widths.Count} values, h {heights.Count} values)");
            width = widths.First();
            height = heights.First();
        }

        private static GameObject Optional(string name, KitLog log)
        {
            // Returns null with a warning, so callers of the result must allow for null.
            GameObject go = Util.Prefab(name);
            if (go == null) log.Warn($"Vael: optional prefab {name} is not loaded; that visual is skipped");
            return go;
        }

        private static void SetShadow(GameObject body, string name, KitLog log)
        {
            // Any failure, including a missing Player component or field, is only logged, and the
            // body keeps the shadow it was cloned with.
            try
            {
                GameObject prefab = Util.Prefab(name);
                PlayerShadow shadow = prefab != null ? prefab.GetComponent<PlayerShadow>() : null;
                if (shadow == null)
                {
                    log.Warn($"Vael: shadow {name} is not loaded; he keeps the skeleton mage's");
                    return;
                }
                Util.Set(body.GetComponent<Player>(), "m_shadowPrefab", shadow);
                log.Info($"Vael: shadow {name}");
            }
            catch (Exception e)
            {
                log.Warn($"Vael: shadow {name} not set ({e.Message})");
            }
        }

        private static void EnsureCueSource(GameObject go)
        {
            // Adds a source only when none exists, so calling it twice never stacks components.
            if (go.GetComponent<AudioCueSource>() == null) go.AddComponent<AudioCueSource>();
        }

        // ---------------------------------------------------------------------------------------------------------
        // Spell effects

        private static void ReskinFx(GameObject fx, string fxKey, exSpriteAnimClip fixedClip, KitLog log)
        {
            // Throws when there is nothing to reskin. With fixedClip set, every source clip maps
            // to that one clip. Otherwise each distinct source clip gets a new clip from the fxKey
            // strip, retimed to keep the source's frame rate.
            exSpriteAnimation animation = fx.GetComponent<exSpriteAnimation>();
            if (animation == null || animation.animations == null || animation.animations.Count == 0)
                throw new InvalidOperationException($"{fx.name} has no sprite animation to reskin");
            // Caches results per source clip, so a clip listed twice maps to one new clip and the
            // naming counter only counts distinct clips.
            var made = new Dictionary<exSpriteAnimClip, exSpriteAnimClip>();
            int swapped = KitArt.SwapClips(fx, clip =>
            {
                if (made.TryGetValue(clip, out exSpriteAnimClip result)) return result;
                if (fixedClip != null)
                {
                    result = fixedClip;
                }
                else
                {
                    // Keeps the old frame rate and stretches the length and event times to the new
                    // frame count. Example: 8 old frames over 0.8 s give 10 fps; 12 new frames
                    // then last 1.2 s, scale is 1.5, and an event at 0.6 s moves to 0.9 s. A
                    // zero-length clip uses 10 fps and scale 1; with no frame list the old count
                    // equals the new.
                    int frames = EnvArt.FrameCount(EnvArt.Fx, fxKey);
                    float oldFrames = clip.frameInfos != null ? clip.frameInfos.Count : frames;
                    float fps = clip.length > 0f ? oldFrames / clip.length : 10f;
                    float newLength = frames / fps;
                    float scale = clip.length > 0f ? newLength / clip.length : 1f;
                    // AnimSound events are dropped and null events skipped; each kept time is
                    // clamped so no event falls past the new clip's end.
                    List<exSpriteAnimClip.EventInfo> events = (clip.eventInfos ?? new List<exSpriteAnimClip.EventInfo>())
                        .Where(e => e != null && e.methodName != "AnimSound")
                        .Select(e => CopyEvent(e, Mathf.Min(newLength, e.time * scale)))
                        .ToList();
                    // The first new clip is named fxKey and later ones get the count appended,
                    // such as "VaelBolt" then "VaelBolt1".
                    result = EnvArt.Fx.Clip(fxKey + (made.Count == 0 ? "" : made.Count.ToString()), fxKey, fps, clip.wrapMode,
                        events, null);
                    log.Info($"Vael: {fx.name} clip {clip.name} ({oldFrames} frames, {clip.length} s, {clip.wrapMode}) -> {result.name} at {fps} fps, {events.Count} events");
                }
                made[clip] = result;
                return result;
            });
            // Zero swaps means the effect would keep its vanilla art, so this fails loudly.
            if (swapped == 0) throw new InvalidOperationException($"{fx.name}: no clip was reskinned");
            exSprite sprite = fx.GetComponent<exSprite>();
            // Points the sprite at the first frame of the first listed clip, so the effect shows
            // reskinned art from the moment it appears.
            exSpriteAnimClip first = animation.animations[0];
            if (sprite != null && first != null && first.frameInfos.Count > 0)
                sprite.SetSprite(first.frameInfos[0].atlas, first.frameInfos[0].index, true);
        }

        private static exSpriteAnimClip.EventInfo CopyEvent(exSpriteAnimClip.EventInfo e, float time)
        {
            // Builds a new event instead of editing the source, so the vanilla clip's event keeps
            // its own time.
            return new exSpriteAnimClip.EventInfo
            {
                time = time,
                methodName = e.methodName,
                paramType = e.paramType,
                intParam = e.intParam,
                floatParam = e.floatParam,
                stringParam = e.stringParam,
                objectParam = e.objectParam,
                msgOptions = e.msgOptions,
            };
        }

        /// <summary>
        /// Reads the trail from ParticleMotion, clones it, strips its sound events, reskins the
        /// copy and points the effect at it. Any failure, including ReskinFx throwing, switches the
        /// trail off so the effect still works without one.
        /// </summary>
        private static void ReskinTrail(BossContext ctx, GameObject fx, string newName, string key, KitLog log)
        {
            try
            {
                ParticleMotion motion = fx.GetComponent<ParticleMotion>();
                if (motion == null)
                {
                    log.Warn($"Vael: {fx.name} has no ParticleMotion, no trail to recolour");
                    return;
                }
                GameObject trail = Util.Get<GameObject>(motion, "m_trailObject");
                // An effect without a trail is left as is, with no warning.
                if (trail == null) return;
                GameObject copy = KitTemplates.CloneObject(trail, newName, ctx.Holder);
                KitArt.StripSoundEvents(copy, newName);
                ReskinFx(copy, key, null, log);
                Util.Set(motion, "m_trailObject", copy);
            }
            catch (Exception e)
            {
                log.Warn($"Vael: the trail of {fx.name} could not be recoloured, it is switched off: {e.Message}");
                NullTrail(fx);
            }
        }

        private static void StripContactLayers(GameObject fx, int layers, KitLog log)
        {
            // Includes inactive children. Only the given bits are cleared: for example, a mask of
            // 0x300 with layers 0x100 becomes 0x200. Null contact lists and entries are skipped.
            foreach (DamageEffect damage in fx.GetComponentsInChildren<DamageEffect>(true))
            {
                List<ContactData> contacts = damage.m_contactData;
                if (contacts == null) continue;
                for (int i = 0; i < contacts.Count; i++)
                {
                    ContactData contact = contacts[i];
                    if (contact == null) continue;
                    int before = contact.m_layerMask.value;
                    contact.m_layerMask = before & ~layers;
                    log.Info($"Vael: {fx.name} contact {i} layer mask 0x{before:X} -> 0x{contact.m_layerMask.value:X}"
                        + (contact.m_destroyOnHit ? " (destroys on hit)" : ""));
                }
            }
        }

        private static void NullTrail(GameObject fx)
        {
            // Clearing the reference leaves the effect with no trail object to use.
            ParticleMotion motion = fx.GetComponent<ParticleMotion>();
            if (motion != null) Util.Set(motion, "m_trailObject", null);
        }

        /// <summary>
        /// Clones the vanilla shockwave, tunes the root damage effect, and zeroes damage, knockback
        /// and stun on every other damage effect, including inactive ones. Each ring then hits
        /// once, through its root. The scale sets x and y and keeps z at 1.
        /// </summary>
        private static GameObject ShockwaveClone(BossContext ctx, string name, float damage, float knock, float sx, float sy, KitLog log)
        {
            GameObject fx = KitFx.CloneDamage(ctx, "Shockwave", name, true);
            KitFx.TuneDamage(fx, damage, 0f, knock, 0f);
            DamageEffect main = fx.GetComponent<DamageEffect>();
            foreach (DamageEffect child in fx.GetComponentsInChildren<DamageEffect>(true))
            {
                if (child == main) continue;
                Util.Set(child, "m_damage", 0f);
                Util.Set(child, "m_knockbackMultiplier", 0f);
                Util.Set(child, "m_stunTime", 0f);
                log.Info($"Vael: {name} child {child.name} zeroed (one hit per ring)");
            }
            fx.transform.localScale = new Vector3(sx, sy, 1f);
            return fx;
        }

        // ---------------------------------------------------------------------------------------------------------
        // Status, stations

        private static Status BuildStoneDust(BossContext ctx, KitLog log)
        {
            // Throws when the cloned object has no Status, because everything below writes to it.
            Status status = KitTemplates.Clone("StatusGhoulGooSlowed", "StatusVaelStoneDust", ctx.Holder).GetComponent<Status>();
            if (status == null) throw new InvalidOperationException("StatusGhoulGooSlowed has no Status");
            status.m_class = "VaelStone";
            // Lasts 1.5 s and does not stack, so a second hit cannot deepen the slow.
            status.m_duration = 1.5f;
            status.m_stacks = false;
            status.m_nextEncounterOnly = false;
            status.m_removeOnDamaged = false;
            status.m_affectsNonPlayers = false;
            status.m_damage = 0f;
            status.m_damageRate = 0f;
            status.m_bloodPerSecToSource = 0f;
            status.m_damageEffect = new DamageEffectData { m_object = null };
            status.m_preventAttack = false;
            status.m_preventMove = false;
            // The only modifier multiplies hero speed by 0.85, a 15% slow: a speed of 100 becomes
            // 85.
            status.m_modifiers = new List<PlayerModifier>
            {
                new PlayerModifier
                {
                    m_modify = PlayerModifier.eType.HeroSpeed,
                    m_type = ValueModifier.eModifierType.MULTIPLY,
                    m_value = 0.85f,
                    m_priority = 500f,
                },
            };
            // The goo's damage, effects, animations and colour swap are all emptied, so only the
            // slow and the grey tint below remain.
            status.m_effects = new DamageEffectData[0];
            status.m_effectOnRemove = new DamageEffectData { m_object = null };
            // A grey tint at 0.35 alpha.
            status.m_tintColour = new Color(0.62f, 0.62f, 0.66f, 0.35f);
            status.m_tintFlashTime = 0f;
            status.m_gainStatusAnim = null;
            status.m_idleAnim = null;
            status.m_runAnim = null;
            status.m_knockbackAnim = null;
            status.m_unityIdleAnim = null;
            status.m_unityRunAnim = null;
            status.m_colorSwap = new ColorSwap[0];
            status.m_animPriority = 0;
            status.m_botShouldRunAway = false;
            log.Info($"Vael: StatusVaelStoneDust from StatusGhoulGooSlowed ({status.GetType().Name}): class VaelStone, 1.5 s, no stack, HeroSpeed x0.85 only; cleared damage, damage effect, effects, remove effect, goo idle/run anims, colour swap");
            return status;
        }

        private static GameObject BuildGargoyle(BossContext ctx, string name, Dictionary<string, exSpriteAnimClip> states, KitLog log)
        {
            // Reuses the central projectile trap: its first attack effect entry is pointed at
            // StoneBoltFx and fired with zero offset, and the list is set back on the trap.
            GameObject gargoyle = StationTemplates.CloneTrap(ctx, "TrapProjectileSingleCentral", name);
            StationTemplates.Reskin(gargoyle, states, 6);
            PropTrap trap = gargoyle.GetComponent<PropTrap>();
            List<DamageEffectData> effects = Util.Get<List<DamageEffectData>>(trap, "m_attackDamageEffects");
            // A missing or empty list, or a null first entry, throws, since the gargoyle would
            // have no attack to fire.
            if (effects == null || effects.Count == 0 || effects[0] == null)
                throw new InvalidOperationException($"{name}: TrapProjectileSingleCentral has no attack effect entry");
            var copy = new List<DamageEffectData>(effects);
            copy[0].m_object = StoneBoltFx;
            copy[0].m_offsetX = new MinMaxRange(0f);
            copy[0].m_offsetY = new MinMaxRange(0f);
            Util.Set(trap, "m_attackDamageEffects", copy);
            // The gargoyle fires every 1.6 s, and bots use the 170 enter and 87 attack ranges.
            StationTemplates.SetCooldown(gargoyle, 1.6f);
            SetBotRanges(gargoyle, 170f, 87f, log);
            EnsureCueSource(gargoyle);
            return gargoyle;
        }

        private static void SetBotRanges(GameObject trap, float enter, float attack, KitLog log)
        {
            // A trap without a BotTrap only warns, and bots will not use it.
            BotTrap bot = trap.GetComponent<BotTrap>();
            if (bot == null)
            {
                log.Warn($"Vael: {trap.name} has no BotTrap; bots will not use it");
                return;
            }
            // Logs the old enter, attack, angle and tangent values before overwriting; only enter
            // and attack change.
            log.Info($"Vael: {trap.name} BotTrap ranges were enter {Util.Get<float>(bot, "m_rangeEnter")}, attack {Util.Get<float>(bot, "m_rangeAttack")}, angle {Util.Get<float>(bot, "m_rangeAttackAngle")}, tangent {Util.Get<float>(bot, "m_rangeAttackTangent")}; now {enter} / {attack}");
            Util.Set(bot, "m_rangeEnter", enter);
            Util.Set(bot, "m_rangeAttack", attack);
        }

        private static void RemoveSolids(GameObject trap, KitLog log)
        {
            // Only non-trigger colliders on the wall, prop or wall-base layers are removed;
            // triggers and other layers stay. Each collider is logged either way.
            foreach (Collider collider in trap.GetComponentsInChildren<Collider>(true))
            {
                int layer = collider.gameObject.layer;
                bool remove = !collider.isTrigger && (layer == Layers.Wall || layer == Layers.Prop || layer == Layers.WallBase);
                log.Info($"Vael: {trap.name} collider {collider.GetType().Name} on {collider.gameObject.name} layer {layer}"
                    + (collider.isTrigger ? " trigger" : " solid")
                    + (remove ? " (removed: the station blocker replaces it)" : "")
                    + $" size {collider.bounds.size}");
                // DestroyImmediate removes the collider at once, so it is gone before the template
                // is copied.
                if (remove) UnityEngine.Object.DestroyImmediate(collider);
            }
        }

        // ---------------------------------------------------------------------------------------------------------
        // The double

        private static void BuildDouble(BossContext ctx)
        {
            try
            {
                // Both strips must be present; otherwise DoubleSheet stays unset and the log says
                // the double falls back to tinted body frames.
                if (!ctx.Assets.Has("VaelDouble.VaelDoubleChannel.png") || !ctx.Assets.Has("VaelDouble.VaelDoubleBlinkIn.png"))
                {
                    ctx.Log.Warn("Vael: the double strips are not embedded (run tools\\make_double.py); the double is a tinted copy of the body frames");
                    return;
                }
                var sheet = new KitArt.Sheet("VaelDouble");
                // Each strip is cut into as many frames as the matching body clip has, so the
                // double lines up frame for frame with the body.
                sheet.AddStrip("Channel", ctx.Assets, "VaelDouble.VaelDoubleChannel.png", Clips.Sheet.Frames("Channel").Length);
                sheet.AddStrip("BlinkIn", ctx.Assets, "VaelDouble.VaelDoubleBlinkIn.png", Clips.Sheet.Frames("BlinkIn").Length);
                sheet.Build(KitArt.MaterialOf("EnemySkeletonMage"));
                // Uses the body clip's rate and wrap mode. Example: 12 frames over 1.2 s give 10
                // fps, so the double plays in step with the body's Channel.
                DoubleChannel = sheet.Clip("VaelDoubleChannel", "Channel", Channel.frameInfos.Count / Channel.length,
                    Channel.wrapMode, null, null);
                DoubleBlinkIn = sheet.Clip("VaelDoubleBlinkIn", "BlinkIn", BlinkIn.frameInfos.Count / BlinkIn.length,
                    BlinkIn.wrapMode, null, null);
                DoubleSheet = sheet;
            }
            catch (Exception e)
            {
                // Clears any partly built sheet, so a failed load always leaves DoubleSheet null.
                DoubleSheet = null;
                ctx.Log.Warn($"Vael: the double strips did not load ({e.Message}); the double is a tinted copy of the body frames");
            }
        }
    }
}
