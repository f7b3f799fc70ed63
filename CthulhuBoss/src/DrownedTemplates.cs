/*
 * Builds every template the drowned boss is spawned from and leaves them in static fields for
 * other code to read. Build loads the sound cues and the two clip libraries first. BuildEffects
 * then clones and reshapes the damage effects. After that the body, the three stations and the
 * arena are cloned, and the boss template is made last. The order matters: BuildEffects needs Env
 * loaded, and the idol station needs WhisperFx to exist already. Missing pieces that later steps
 * depend on throw InvalidOperationException, so no half-built template is returned; smaller
 * mismatches are only logged.
 */
using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace CthulhuBoss
{
    // Builds the templates the boss is spawned from: its body, the effects it puts down, the
    // stations and the arena.
    internal static class DrownedTemplates
    {
        /// <summary>
        /// Body and Env are filled by Build and read from outside as well (Gaze takes its decals
        /// from Env), so Build must have run before either is used.
        /// </summary>
        public static ClipLibrary Body;     // the god, drawn on the dark guardian's material
        public static ClipLibrary Env;      // the stations and the whisper
        public static GameObject BodyTemplate;
        /// <summary>
        /// Effect templates set by BuildEffects; the rake, hand and avoid markers are reshaped
        /// there so their colliders match fixed footprints.
        /// </summary>
        public static GameObject RakeFx, HandFx, AvoidRake, AvoidRipple;
        public static GameObject AvoidRakeLie, AvoidRippleLie, WhisperFx;
        /// <summary>
        /// Station templates, cloned from trap prefabs in Build only after the effects exist.
        /// </summary>
        public static GameObject IdolT, SluiceT, SeatT;

        // Where each effect's collider sits, in the prefab's own local units.
        public static Vector2 RakeCentreOffset, HandCentreOffset;
        /// <summary>
        /// Centre of each avoid marker's collider after MakeAvoid has stretched it; the two Lie
        /// markers get the same footprints, but their centres are discarded.
        /// </summary>
        public static Vector2 AvoidRakeCentre, AvoidRippleCentre;

        public static GameObject Build(BossContext ctx)
        {
            KitLog log = ctx.Log;
            // Cues are built and mapped before either clip library loads, since both libraries are
            // handed cues.Get.
            CueSet cues = KitSounds.Build(ctx, Sounds.Cues, ctx.Holder);
            DrownedCues.Map(cues, log);

            Body = ClipLibrary.Load(ctx, "Drowned", KitArt.MaterialOf("EnemyDarkGuardian"), cues.Get);
            // Each held clip is rebuilt with ClampForever, which holds its last frame once it
            // ends; the other arguments are left null.
            foreach (string held in Names.HeldClips)
            {
                Body.Rebuild(held, null, WrapMode.ClampForever, null, null);
            }
            // The rake sweep also clamps but is handed an empty event list where the held clips
            // pass null; this clip becomes the body's single attack below.
            Body.Rebuild("DrownedRakeSweep", null, WrapMode.ClampForever, new exSpriteAnimClip.EventInfo[0],
                null);

            // Env must be loaded before BuildEffects, which takes the whisper clip and its frames
            // from it.
            Env = ClipLibrary.Load(ctx, "DrownedEnv", KitArt.MaterialOf("TrapProjectileSingle"), cues.Get);
            // The whisper's one on-frame.
            Env.Rebuild("DrownedWhisper", null, null,
                new[] { KitArt.Event(0.10f, "AnimDamageOn") }, null);

            // Runs here because it needs Env, and before the idol station because that station's
            // attack is pointed at WhisperFx.
            BuildEffects(ctx);

            BodySpec body = new BodySpec
            {
                Clips = Body,
                Idle = "DrownedIdleVeiled",
                Run = "DrownedRun",
                Dead = "DrownedDeath",
                Statue = "DrownedStatue",
                HealthMax = 48f,
                Resistance = 3f,
                VulnerableMult = 4.5f,
                MaxDamagePerHit = 4f,
                AllowedDamage = eAllowedDamageSource.Hero,
                Speed = 30f,
                Mass = 600f,
                KnockbackSpeed = 0f,
                DieSound = DrownedCues.Death,
                AttackSpawnNode = Vector2.zero,
                Attacks = new List<AttackData> { KitFx.Attack(Body["DrownedRakeSweep"], 99f, 0f, 0f) },
                Effects = new List<DamageEffectData>(),
                CapsuleDirection = 0,
                CapsuleRadius = 4f,
                CapsuleHeight = 8f,
                CapsuleCenter = new Vector3(0f, -6f, 0f),
                HitZoneScale = new Vector3(40f, 20f, 64f),
                HitZonePos = new Vector3(0f, -8f, -8f),
                SpriteOffset = new Vector2(0f, -44f),
                Anchor = exPlane.Anchor.BotCenter,
            };
            // CloneBody copies the dark guardian and applies the spec; the writes below then
            // adjust private fields on the copy by name.
            BodyTemplate = KitBodies.CloneBody(ctx, "EnemyDarkGuardian", "DrownedGodBody", body);

            Player player = BodyTemplate.GetComponent<Player>();
            Util.Set(player, "m_shadowPrefab", null);
            // Only the blood switch is guarded: if it fails, a warning is logged and the build
            // goes on.
            try { Util.Set(player, "m_bloodEffectsEnabled", false); }
            catch (Exception ex) { log.Warn("could not switch off the death blood: " + ex.Message); }
            Util.Set(player, "m_spawnOnHit", new DamageEffectData[0]);
            // Every PropFodder is removed with DestroyImmediate, so the components are gone at
            // once rather than at the end of the frame.
            foreach (PropFodder fodder in BodyTemplate.GetComponents<PropFodder>())
            {
                UnityEngine.Object.DestroyImmediate(fodder);
            }

            // The hit box is a BoxCollider on a child.
            Transform hit = BodyTemplate.transform.Find("HitZone");
            BoxCollider box = hit != null ? hit.GetComponent<BoxCollider>() : null;
            // Without the HitZone child's BoxCollider there is nothing to size, so the build stops
            // here.
            if (box == null)
            {
                throw new InvalidOperationException("the god's body has no HitZone BoxCollider");
            }
            log.Info("HitZone box after CloneBody: size " + box.size + " centre " + box.center
                + "; held at a unit box");
            // Held at a unit box, keeping the sign of its x.
            box.size = new Vector3(box.size.x < 0f ? -1f : 1f, 1f, 1f);
            // A size of (-40, 20, 64) becomes (-1, 1, 1), and (40, 20, 64) becomes (1, 1, 1); the
            // centre is then cleared to the child's origin.
            box.center = Vector3.zero;
            if (hit.GetComponent<HitZone>() != null)
            {
                log.Info("The body's HitZone carries a HitZone component; GodBody writes its offset");
            }

            // The idol keeps its trap's attack, which is turned into the whisper below; the sluice
            // and the seat have their attacks stripped instead.
            IdolT = StationTemplates.CloneTrap(ctx, "TrapProjectileSingle", "DrownedIdolStation");
            StationTemplates.Reskin(IdolT, KitArt.TrapStateClips(Env, "DrownedIdol"), 6);
            StationTemplates.SetCooldown(IdolT, 1.4f);
            StationTemplates.SetAim(IdolT, 0f, true, null, null, 7.5f);
            // The first attack effect of the cloned trap is edited in place. It spawns WhisperFx,
            // with no x offset and a fixed -22 y offset. A null or empty list stops the build.
            List<DamageEffectData> att = Util.Get<List<DamageEffectData>>(IdolT.GetComponent<PropTrap>(),
                                                                          "m_attackDamageEffects");
            if (att == null || att.Count == 0 || att[0] == null)
            {
                throw new InvalidOperationException(
                    "TrapProjectileSingle has no attack effect to turn into the whisper");
            }
            att[0].m_object = WhisperFx;
            att[0].m_offsetX = new MinMaxRange(0f);
            att[0].m_offsetY = new MinMaxRange(-22f);
            att[0].m_rotateOffsetX = true;

            SluiceT = StationTemplates.CloneTrap(ctx, "TrapBackWallSpout", "DrownedSluiceStation");
            StationTemplates.Reskin(SluiceT, KitArt.TrapStateClips(Env, "DrownedSluice"), 6);
            StationTemplates.StripAttacks(SluiceT, 9f);
            StationTemplates.SetAim(SluiceT, 270f, true, new[] { 270f, 330f }, null, null);

            SeatT = StationTemplates.CloneTrap(ctx, "TrapProjectileSingle", "DrownedSeatStation");
            StationTemplates.Reskin(SeatT, KitArt.TrapStateClips(Env, "DrownedSeat"), 6);
            StationTemplates.StripAttacks(SeatT, 0.35f);
            StationTemplates.SetIndicator(SeatT, false);
            StationTemplates.SetAim(SeatT, 0f, false, null, null, null);

            Room arenaPrefab = KitArena.CloneColosseum(ctx, "DrownedArena");

            // The arena's own back wall is hidden.
            Transform backWall = arenaPrefab.transform.Find("BackWallArt");
            // The back wall is optional: without it, the build only warns and goes on.
            if (backWall != null)
            {
                backWall.gameObject.SetActive(false);
            }
            else
            {
                log.Warn("The Colosseum has no BackWallArt child; the drowned back wall is drawn over the vanilla one");
            }
            log.Info("Built: body " + Body.Sheet.Atlas.texture.width + "x" + Body.Sheet.Atlas.texture.height
                + ", env " + Env.Sheet.Atlas.texture.width + "x" + Env.Sheet.Atlas.texture.height);

            // The template is built on the arena prefab with DrownedGod as its boss component, and
            // Build returns its GameObject.
            return KitTemplates.CreateBossTemplate<DrownedGod>(ctx, arenaPrefab,
                                                               new Vector2(0f, 44f)).gameObject;
        }

        /// <summary>
        /// Builds the rake, hand, avoid and whisper effects in that order; the ripple markers must
        /// come after HandFx is measured, because they copy its footprint.
        /// </summary>
        private static void BuildEffects(BossContext ctx)
        {
            KitLog log = ctx.Log;
            RakeFx = KitFx.CloneDamage(ctx, "GuardianSwipe1", "DrownedRakeFx", true);
            KitFx.TuneDamage(RakeFx, 2f, 0f, 1.2f, 0f);
            KitFx.SetNullifyable(RakeFx, false);
            // Optional here: a rake source without an Effect is logged, not fatal.
            ZeroSpawnOffset(RakeFx, false, log);
            Effect rakeEffect = RakeFx.GetComponent<Effect>();
            if (rakeEffect != null)
            {
                Util.Set(rakeEffect, "m_canFlip", false);
            }
            // Nothing of the source art is drawn; the rake's reach is its own box.
            HideSprites(RakeFx);
            // Scale is reset to one before the box goes on, so the sizes below are in the prefab's
            // own units.
            RakeFx.transform.localScale = Vector3.one;
            // A box 32 wide and 130 tall, centred on the root, replaces the swipe's capsule.
            BoxForCapsule(RakeFx, new Vector2(32f, 130f), Vector2.zero, log);
            Vector2 rake = ColliderSize(RakeFx, out Vector2 rakeCentre, log);
            // The measured centre is turned a quarter clockwise, (x, y) to (y, -x), to match the
            // rake lying at 270; a local centre of (0, 10) gives (10, 0).
            RakeCentreOffset = new Vector2(rakeCentre.y, -rakeCentre.x);
            log.Info("Rake collider: box " + rake + " centre " + rakeCentre + " (world " + 130f + " x "
                + 32f + " at 270)");

            HandFx = KitFx.CloneDamage(ctx, "DFXHandBase", "DrownedHandFx", true);
            // Required: if the hand has no Effect on its root, the build throws.
            ZeroSpawnOffset(HandFx, true, log);
            // The source's own damage rate is read and passed back in, so TuneDamage keeps it.
            float handRate = Util.Get<float>(HandFx.GetComponent<DamageEffect>(), "m_damageRate");
            KitFx.TuneDamage(HandFx, 1.5f, handRate, 1f, 0f);
            // The box replaces the capsule at the capsule's own centre.
            HandFx.transform.localScale = Vector3.one;
            CapsuleCollider handCap = HandFx.GetComponent<CapsuleCollider>();
            // Only the capsule centre's x and y are passed; BoxForCapsule carries its z over
            // separately.
            Vector2 handOffset = handCap != null ? (Vector2)handCap.center : Vector2.zero;
            BoxForCapsule(HandFx, new Vector2(28f, 14f), handOffset, log);
            Vector2 hand = ColliderSize(HandFx, out Vector2 handCentre, log);
            // With the new box as the root's collider, this equals handOffset.
            HandCentreOffset = handCentre;
            log.Info("Hand collider: box " + hand + " centre " + handCentre);

            // Both rake markers share one 140 by 50 footprint; the Lie variant differs only in
            // lifetime and drops its centre.
            Vector2 avoidSize = new Vector2(140f, 50f);
            AvoidRake = MakeAvoid(ctx, "DrownedAvoidRake", 1f, avoidSize,
                                  out AvoidRakeCentre);
            AvoidRakeLie = MakeAvoid(ctx, "DrownedAvoidRakeLie", 0.7f, avoidSize, out _);
            // The ripple's footprint is the hand's.
            Vector2 rippleSize = hand;
            // hand is HandFx's measured footprint, normally 28 by 14 because HandFx sits at unit
            // scale.
            AvoidRipple = MakeAvoid(ctx, "DrownedAvoidRipple", 1.75f, rippleSize,
                                    out AvoidRippleCentre);
            AvoidRippleLie = MakeAvoid(ctx, "DrownedAvoidRippleLie", 0.9f, rippleSize, out _);

            WhisperFx = KitFx.CloneDamage(ctx, "DFXTrapProjectile1", "DrownedWhisperFx", true);
            ZeroSpawnOffset(WhisperFx, false, log);
            KitFx.TuneDamage(WhisperFx, 0.5f, 0f, 0.15f, 0f);
            exSpriteAnimation whisperAnim = WhisperFx.GetComponent<exSpriteAnimation>();
            exSprite whisperSpr = WhisperFx.GetComponent<exSprite>();
            // Both components must be on the root, because the clip swap and the sprite setup
            // below act on them directly.
            if (whisperAnim == null || whisperSpr == null)
            {
                throw new InvalidOperationException("DFXTrapProjectile1 has no sprite animation on its root");
            }
            // Collects every clip the source animation holds, default and listed, skipping nulls,
            // so SwapOn can recognise them wherever they are referenced.
            HashSet<exSpriteAnimClip> realClips = new HashSet<exSpriteAnimClip>();
            if (whisperAnim.defaultAnimation != null)
            {
                realClips.Add(whisperAnim.defaultAnimation);
            }
            if (whisperAnim.animations != null)
            {
                foreach (exSpriteAnimClip c in whisperAnim.animations)
                {
                    if (c != null)
                    {
                        realClips.Add(c);
                    }
                }
            }
            // This is the Env clip rebuilt in Build with its single AnimDamageOn event.
            exSpriteAnimClip whisperClip = Env["DrownedWhisper"];
            // The animation and the effect each hold a reference to the clip; both are swapped.
            int swapped = SwapOn(whisperAnim, realClips, whisperClip)
                          + (WhisperFx.GetComponent<Effect>() != null
                                 ? SwapOn(WhisperFx.GetComponent<Effect>(), realClips, whisperClip)
                                 : 0);
            // Zero swaps means no slot SwapOn checks held a source clip, so the whisper clip would
            // go unused; the build stops.
            if (swapped == 0)
            {
                throw new InvalidOperationException("the whisper clip could not be swapped in");
            }
            whisperSpr.anchor = exPlane.Anchor.MidCenter;
            whisperSpr.offset = new Vector2(0f, 18f);
            // The sprite starts on the first DrownedWhisper frame, anchored at its middle and
            // raised 18.
            whisperSpr.SetSprite(Env.Sheet.Atlas, Env.Sheet.Frames("DrownedWhisper")[0], true);
            ParticleMotion pm = WhisperFx.GetComponent<ParticleMotion>();
            if (pm != null)
            {
                // The trail object is cleared only when a ParticleMotion is present.
                Util.Set(pm, "m_trailObject", null);
            }
            WhisperFx.AddComponent<WhisperMark>();
            log.Info("Whisper: " + swapped + " clip slots swapped");
        }

        // Replaces every clip in `from` that the component holds with `to`; returns how many were swapped.
        private static int SwapOn(Component comp, HashSet<exSpriteAnimClip> from, exSpriteAnimClip to)
        {
            int done = 0;
            // exSpriteAnimation checks its default and every list slot, and Effect checks only
            // m_animationDefault, read by name. Any other component returns 0. A clip held both as
            // default and in one slot counts 2.
            if (comp is exSpriteAnimation anim)
            {
                if (anim.defaultAnimation != null && from.Contains(anim.defaultAnimation))
                {
                    anim.defaultAnimation = to;
                    done++;
                }
                if (anim.animations != null)
                {
                    // Slots are replaced in place, so the list keeps its length and order.
                    for (int i = 0; i < anim.animations.Count; i++)
                    {
                        if (anim.animations[i] != null && from.Contains(anim.animations[i]))
                        {
                            anim.animations[i] = to;
                            done++;
                        }
                    }
                }
                return done;
            }
            if (comp is Effect eff)
            {
                exSpriteAnimClip playing = Util.Get<exSpriteAnimClip>(eff, "m_animationDefault");
                if (playing != null && from.Contains(playing))
                {
                    Util.Set(eff, "m_animationDefault", to);
                    done++;
                }
            }
            return done;
        }

        // An avoid marker stretched from its own collider size to `footprint`; centreOffset is
        // where the stretch carries its centre.
        private static GameObject MakeAvoid(BossContext ctx, string name, float life, Vector2 footprint,
                                            out Vector2 centreOffset)
        {
            // Each marker is a fresh clone of the same avoid effect, with its spawnOnHit cleared.
            GameObject go = KitFx.CloneDamage(ctx, "DFXBotAvoid-Minotaur", name, true);
            ZeroSpawnOffset(go, false, ctx.Log);
            KitFx.SetLifetime(go, life, false);
            Util.Set(go.GetComponent<DamageEffect>(), "m_spawnOnHit", null);
            Vector2 centre;
            Vector2 size = ColliderSize(go, out centre, ctx.Log);
            // Scale is footprint over measured size. ColliderSize never returns a side under 0.01,
            // so neither divisor is zero. A 20 by 10 collider stretched to 140 by 50 gets scale
            // (7, 5).
            float sx = footprint.x / size.x;
            float sy = footprint.y / size.y;
            go.transform.localScale = new Vector3(sx, sy, 1f);
            // The centre moves by the same scale: (0, 2) becomes (0, 10).
            centreOffset = new Vector2(sx * centre.x, sy * centre.y);
            ctx.Log.Info(name + " collider " + size + " centre " + centre + " -> scale (" + sx + ", " + sy + ")");
            return go;
        }

        // Zeroes the random spawn offset ranges on the effect. A missing Effect throws only when
        // it is required; otherwise it is logged and left.
        private static void ZeroSpawnOffset(GameObject go, bool required, KitLog log)
        {
            Effect fx = go.GetComponent<Effect>();
            if (fx == null)
            {
                if (required)
                {
                    throw new InvalidOperationException(go.name + " has no Effect on its root");
                }
                log.Info(go.name + " has no Effect on its root; nothing offsets its spawn");
                return;
            }
            // The old ranges are read only for the log, which fires when either was non-zero; a
            // null range counts as nothing to report.
            MinMaxRange x = Util.Get<MinMaxRange>(fx, "m_offsetX");
            MinMaxRange y = Util.Get<MinMaxRange>(fx, "m_offsetY");
            Util.Set(fx, "m_offsetX", new MinMaxRange(0f));
            Util.Set(fx, "m_offsetY", new MinMaxRange(0f));
            if ((x != null && (x.Min != 0f || x.Max != 0f)) || (y != null && (y.Min != 0f || y.Max != 0f)))
            {
                log.Info(go.name + " spawn offset (" + (x != null ? x.Min + ".." + x.Max : "null") + ", "
                         + (y != null ? y.Min + ".." + y.Max : "null") + ") set to 0");
            }
        }

        // Replace the capsule on the effect's root with a box, keeping its trigger flag, material,
        // depth and z.
        private static void BoxForCapsule(GameObject go, Vector2 size, Vector2 centre, KitLog log)
        {
            CapsuleCollider cap = go.GetComponent<CapsuleCollider>();
            if (cap == null)
            {
                throw new InvalidOperationException(go.name + " has no CapsuleCollider on its root to replace");
            }
            // Everything kept is read before the capsule goes. Depth is the capsule's diameter, so
            // a radius of 5 gives a box 10 deep.
            bool wasTrigger = cap.isTrigger;
            PhysicMaterial mat = cap.sharedMaterial;
            float depth = 2f * cap.radius;
            float z = cap.center.z;
            // DestroyImmediate removes the capsule at once, so the collider count below and later
            // GetComponent calls no longer see it.
            UnityEngine.Object.DestroyImmediate(cap);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.isTrigger = wasTrigger;
            box.sharedMaterial = mat;
            box.size = new Vector3(size.x, size.y, depth);
            box.center = new Vector3(centre.x, centre.y, z);
            // The count covers inactive children and subtracts the new box, so leftover colliders
            // are reported but left in place.
            int other = go.GetComponentsInChildren<Collider>(true).Length - 1;
            if (other != 0)
            {
                log.Warn(go.name + ": " + other + " more collider(s) besides the new box");
            }
        }

        // The effect's own collider in the prefab's LOCAL units: its footprint and the AABB centre.
        // The one on the root wins; a child one is read through its own transform. An extent that
        // cannot be measured is an error.
        private static Vector2 ColliderSize(GameObject go, out Vector2 centre, KitLog log)
        {
            // The root's collider is taken first; otherwise the first one in the children is used,
            // inactive ones included.
            Collider c = go.GetComponent<Collider>();
            if (c == null)
            {
                c = go.GetComponentInChildren<Collider>(true);
            }
            if (c == null)
            {
                throw new InvalidOperationException(go.name + " has no collider");
            }
            Vector2 size;
            Vector2 offset;
            if (c is BoxCollider box)
            {
                // Abs gives a mirrored box a positive footprint.
                size = new Vector2(Mathf.Abs(box.size.x), Mathf.Abs(box.size.y));
                offset = box.center;
            }
            else if (c is SphereCollider sphere)
            {
                size = new Vector2(2f * sphere.radius, 2f * sphere.radius);
                offset = sphere.center;
            }
            else if (c is CapsuleCollider capsule)
            {
                // A capsule is never shorter than its diameter, hence the Max. Direction 0 lays
                // its length along x and any other direction along y, so height 10 with radius 2
                // on x gives (10, 4).
                float along = Mathf.Max(capsule.height, 2f * capsule.radius);
                size = capsule.direction == 0
                           ? new Vector2(along, 2f * capsule.radius)
                           : new Vector2(2f * capsule.radius, along);
                offset = capsule.center;
            }
            else if (c is MeshCollider mesh && mesh.sharedMesh != null)
            {
                // Mesh bounds are in mesh space, before any transform.
                Bounds b = mesh.sharedMesh.bounds;
                size = new Vector2(b.size.x, b.size.y);
                offset = b.center;
            }
            else
            {
                throw new InvalidOperationException(go.name + ": collider " + c.GetType().Name
                                                    + " cannot be measured");
            }
            // A child collider is brought into the root's units through the child's local scale
            // and position. The size uses the absolute scale and the centre the signed one.
            if (c.transform != go.transform)
            {
                Transform t = c.transform;
                size = Vector2.Scale(size, new Vector2(Mathf.Abs(t.localScale.x), Mathf.Abs(t.localScale.y)));
                offset = Vector2.Scale(offset, t.localScale) + (Vector2)t.localPosition;
            }
            // A side under 0.01 counts as empty; this also keeps MakeAvoid from dividing by zero.
            if (size.x < 0.01f || size.y < 0.01f)
            {
                throw new InvalidOperationException(go.name + ": collider footprint " + size + " is empty");
            }
            centre = offset;
            return size;
        }

        // Disabled only so nothing of the source art is drawn.
        private static void HideSprites(GameObject go)
        {
            // The objects stay active and only drawing stops, so colliders and scripts on them
            // still run.
            foreach (exSprite spr in go.GetComponentsInChildren<exSprite>(true))
            {
                spr.enabled = false;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
        }
    }
}
