/*
 * Describes animated sprite strips, holds a fixed table of the Hafgufa scene's strips, and
 * provides Fx, a set of helpers that rework game objects after they are built. Fx reads and writes
 * private game fields through cached Harmony field refs or BossKit.Util.Field lookups by name. Its
 * helpers change trap cooldowns and firing angles, swap a player's idle clip, rebuild an effect's
 * collider, strip an effect's damage extras, pin its start frame and limit it to one animation
 * clip. The null-tolerant helpers quietly return on missing input. AuditDamage and SetOnlyClip
 * throw InvalidOperationException instead, so bad setup fails loudly.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace KrakenBoss
{
    /// <summary>
    /// Immutable description of one sprite strip; every field is readonly and set only by the
    /// constructor.
    /// </summary>
    internal sealed class EnvStrip
    {
        public readonly string Name;
        /// <summary>
        /// Frames, W and H are stored exactly as passed; nothing here checks them.
        /// </summary>
        public readonly int Frames, W, H;
        public readonly float Fps;
        public readonly exPlane.Anchor Anchor;
        public readonly Vector2 Offset;

        public EnvStrip(string name, int frames, int w, int h, float fps,
            exPlane.Anchor anchor, float ox, float oy)
        {
            Name = name;
            Frames = frames;
            W = w;
            H = h;
            Fps = fps;
            Anchor = anchor;
            // Offset is the one value not stored as given: ox and oy are packed into a single
            // Vector2.
            Offset = new Vector2(ox, oy);
        }
    }

    /// <summary>
    /// Fixed table of strip descriptions. Every anchor is BotCenter except the two streaks and the
    /// cannonball, which use MidCenter, and the lantern, which uses TopCenter.
    /// </summary>
    internal static class EnvLayout
    {
        public static readonly EnvStrip HafgufaSea = new EnvStrip("HafgufaSea", 4, 336, 216, 4f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaDeck = new EnvStrip("HafgufaDeck", 1, 192, 144, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        /// <summary>
        /// Each _Starboard/_Port pair has the same frames, size, fps, anchor and offset and differs
        /// only in name, so keeping the sides alike means editing both lines.
        /// </summary>
        public static readonly EnvStrip HafgufaRailLap_Starboard = new EnvStrip("HafgufaRailLap_Starboard", 4, 116, 132, 6f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaRailLap_Port = new EnvStrip("HafgufaRailLap_Port", 4, 116, 132, 6f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaRailSpray_Starboard = new EnvStrip("HafgufaRailSpray_Starboard", 4, 116, 132, 8f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaRailSpray_Port = new EnvStrip("HafgufaRailSpray_Port", 4, 116, 132, 8f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaRailAwash_Starboard = new EnvStrip("HafgufaRailAwash_Starboard", 4, 116, 132, 6f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaRailAwash_Port = new EnvStrip("HafgufaRailAwash_Port", 4, 116, 132, 6f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWave34_Starboard = new EnvStrip("HafgufaWave34_Starboard", 6, 46, 16, 15f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWave34_Port = new EnvStrip("HafgufaWave34_Port", 6, 46, 16, 15f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWave20_Starboard = new EnvStrip("HafgufaWave20_Starboard", 5, 46, 16, 15f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWave20_Port = new EnvStrip("HafgufaWave20_Port", 5, 46, 16, 15f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWaveFoam_Starboard = new EnvStrip("HafgufaWaveFoam_Starboard", 4, 46, 16, 6.6667f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaWaveFoam_Port = new EnvStrip("HafgufaWaveFoam_Port", 4, 46, 16, 6.6667f, exPlane.Anchor.BotCenter, 0f, 0f);
        /// <summary>
        /// The streak pair is named Right/Left rather than Starboard/Port and is centred on its
        /// midpoint rather than its base.
        /// </summary>
        public static readonly EnvStrip HafgufaStreak_Right = new EnvStrip("HafgufaStreak_Right", 4, 12, 4, 8f, exPlane.Anchor.MidCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaStreak_Left = new EnvStrip("HafgufaStreak_Left", 4, 12, 4, 8f, exPlane.Anchor.MidCenter, 0f, 0f);
        /// <summary>
        /// The cleat shares the y offset of -4 used by every capstan strip.
        /// </summary>
        public static readonly EnvStrip HafgufaCleat = new EnvStrip("HafgufaCleat", 2, 14, 8, 1f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaPin = new EnvStrip("HafgufaPin", 4, 6, 12, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaPinGreen = new EnvStrip("HafgufaPinGreen", 4, 6, 12, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaPinGreenBright = new EnvStrip("HafgufaPinGreenBright", 4, 6, 12, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaPinDrip = new EnvStrip("HafgufaPinDrip", 3, 4, 8, 8f, exPlane.Anchor.BotCenter, 0f, 0f);
        /// <summary>
        /// The capstan, the helm and each gun have the same state set: inactive, activate, active,
        /// action, deactivate and greyedOut. Within a set, every strip shares size, anchor and
        /// offset, and greyedOut is a single frame.
        /// </summary>
        public static readonly EnvStrip HafgufaCapstan_inactive = new EnvStrip("HafgufaCapstan_inactive", 6, 36, 32, 4f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaCapstan_activate = new EnvStrip("HafgufaCapstan_activate", 3, 36, 32, 8f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaCapstan_active = new EnvStrip("HafgufaCapstan_active", 4, 36, 32, 6f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaCapstan_action = new EnvStrip("HafgufaCapstan_action", 8, 36, 32, 10f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaCapstan_deactivate = new EnvStrip("HafgufaCapstan_deactivate", 3, 36, 32, 8f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaCapstan_greyedOut = new EnvStrip("HafgufaCapstan_greyedOut", 1, 36, 32, 6f, exPlane.Anchor.BotCenter, 0f, -4f);
        public static readonly EnvStrip HafgufaHawserMain_Starboard = new EnvStrip("HafgufaHawserMain_Starboard", 2, 48, 18, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaHawserMain_Port = new EnvStrip("HafgufaHawserMain_Port", 2, 48, 18, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaHawserFore_Starboard = new EnvStrip("HafgufaHawserFore_Starboard", 2, 40, 18, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaHawserFore_Port = new EnvStrip("HafgufaHawserFore_Port", 2, 40, 18, 1f, exPlane.Anchor.BotCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaHelm_inactive = new EnvStrip("HafgufaHelm_inactive", 6, 40, 44, 8f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaHelm_activate = new EnvStrip("HafgufaHelm_activate", 3, 40, 44, 8f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaHelm_active = new EnvStrip("HafgufaHelm_active", 4, 40, 44, 6f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaHelm_action = new EnvStrip("HafgufaHelm_action", 8, 40, 44, 10f, exPlane.Anchor.BotCenter, 0f, -3f);
        /// <summary>
        /// Only the helm has an extra actionPort strip, with the same numbers as its action strip.
        /// </summary>
        public static readonly EnvStrip HafgufaHelm_actionPort = new EnvStrip("HafgufaHelm_actionPort", 8, 40, 44, 10f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaHelm_deactivate = new EnvStrip("HafgufaHelm_deactivate", 3, 40, 44, 8f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaHelm_greyedOut = new EnvStrip("HafgufaHelm_greyedOut", 1, 40, 44, 6f, exPlane.Anchor.BotCenter, 0f, -3f);
        /// <summary>
        /// HelmLash sits at y offset +7, while the helm strips sit at -3.
        /// </summary>
        public static readonly EnvStrip HafgufaHelmLash = new EnvStrip("HafgufaHelmLash", 3, 32, 32, 6f, exPlane.Anchor.BotCenter, 0f, 7f);
        /// <summary>
        /// GunR and GunL mirror each other with x offsets of +8 and -8, and GunUp is centred at 0.
        /// All three share the y offset of -2 and the same frame counts and fps for each state.
        /// </summary>
        public static readonly EnvStrip HafgufaGunR_inactive = new EnvStrip("HafgufaGunR_inactive", 6, 34, 30, 4f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunR_activate = new EnvStrip("HafgufaGunR_activate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunR_active = new EnvStrip("HafgufaGunR_active", 4, 34, 30, 6f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunR_action = new EnvStrip("HafgufaGunR_action", 9, 34, 30, 7.5f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunR_deactivate = new EnvStrip("HafgufaGunR_deactivate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunR_greyedOut = new EnvStrip("HafgufaGunR_greyedOut", 1, 34, 30, 6f, exPlane.Anchor.BotCenter, 8f, -2f);
        public static readonly EnvStrip HafgufaGunL_inactive = new EnvStrip("HafgufaGunL_inactive", 6, 34, 30, 4f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunL_activate = new EnvStrip("HafgufaGunL_activate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunL_active = new EnvStrip("HafgufaGunL_active", 4, 34, 30, 6f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunL_action = new EnvStrip("HafgufaGunL_action", 9, 34, 30, 7.5f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunL_deactivate = new EnvStrip("HafgufaGunL_deactivate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunL_greyedOut = new EnvStrip("HafgufaGunL_greyedOut", 1, 34, 30, 6f, exPlane.Anchor.BotCenter, -8f, -2f);
        public static readonly EnvStrip HafgufaGunUp_inactive = new EnvStrip("HafgufaGunUp_inactive", 6, 34, 30, 4f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaGunUp_activate = new EnvStrip("HafgufaGunUp_activate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaGunUp_active = new EnvStrip("HafgufaGunUp_active", 4, 34, 30, 6f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaGunUp_action = new EnvStrip("HafgufaGunUp_action", 9, 34, 30, 7.5f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaGunUp_deactivate = new EnvStrip("HafgufaGunUp_deactivate", 3, 34, 30, 8f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaGunUp_greyedOut = new EnvStrip("HafgufaGunUp_greyedOut", 1, 34, 30, 6f, exPlane.Anchor.BotCenter, 0f, -2f);
        public static readonly EnvStrip HafgufaCannonball = new EnvStrip("HafgufaCannonball", 4, 8, 8, 12f, exPlane.Anchor.MidCenter, 0f, 0f);
        public static readonly EnvStrip HafgufaForemast = new EnvStrip("HafgufaForemast", 1, 12, 96, 1f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaMainmast = new EnvStrip("HafgufaMainmast", 1, 12, 36, 1f, exPlane.Anchor.BotCenter, 0f, -3f);
        public static readonly EnvStrip HafgufaLantern = new EnvStrip("HafgufaLantern", 7, 26, 20, 1f, exPlane.Anchor.TopCenter, 0f, 0f);

        /// <summary>
        /// Lists all 61 strips in declaration order. Static initializers run in textual order, so
        /// this array must stay below the fields; placed above them, it would be filled with nulls.
        /// A strip added to the class but not here is missing from All.
        /// </summary>
        public static readonly EnvStrip[] All = new EnvStrip[] {
            HafgufaSea, HafgufaDeck,
            HafgufaRailLap_Starboard, HafgufaRailLap_Port,
            HafgufaRailSpray_Starboard, HafgufaRailSpray_Port,
            HafgufaRailAwash_Starboard, HafgufaRailAwash_Port,
            HafgufaWave34_Starboard, HafgufaWave34_Port,
            HafgufaWave20_Starboard, HafgufaWave20_Port,
            HafgufaWaveFoam_Starboard, HafgufaWaveFoam_Port,
            HafgufaStreak_Right, HafgufaStreak_Left,
            HafgufaCleat, HafgufaPin, HafgufaPinGreen,
            HafgufaPinGreenBright, HafgufaPinDrip,
            HafgufaCapstan_inactive, HafgufaCapstan_activate,
            HafgufaCapstan_active, HafgufaCapstan_action,
            HafgufaCapstan_deactivate, HafgufaCapstan_greyedOut,
            HafgufaHawserMain_Starboard, HafgufaHawserMain_Port,
            HafgufaHawserFore_Starboard, HafgufaHawserFore_Port,
            HafgufaHelm_inactive, HafgufaHelm_activate,
            HafgufaHelm_active, HafgufaHelm_action,
            HafgufaHelm_actionPort, HafgufaHelm_deactivate,
            HafgufaHelm_greyedOut, HafgufaHelmLash,
            HafgufaGunR_inactive, HafgufaGunR_activate,
            HafgufaGunR_active, HafgufaGunR_action,
            HafgufaGunR_deactivate, HafgufaGunR_greyedOut,
            HafgufaGunL_inactive, HafgufaGunL_activate,
            HafgufaGunL_active, HafgufaGunL_action,
            HafgufaGunL_deactivate, HafgufaGunL_greyedOut,
            HafgufaGunUp_inactive, HafgufaGunUp_activate,
            HafgufaGunUp_active, HafgufaGunUp_action,
            HafgufaGunUp_deactivate, HafgufaGunUp_greyedOut,
            HafgufaCannonball, HafgufaForemast, HafgufaMainmast,
            HafgufaLantern,
        };
    }

    /// <summary>
    /// Static helpers that change private game state after objects are built. Some use Harmony
    /// field refs, created once when the class initializes; others look fields up by name through
    /// BossKit.Util.Field on each call.
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// A field ref gives direct read and write access to the named field on any instance passed
        /// to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<PropTrap, List<AttackData>> s_trapAttacks =
            AccessTools.FieldRefAccess<PropTrap, List<AttackData>>("m_attacks");
        private static readonly AccessTools.FieldRef<PropTrap, float[]> s_angleList =
            AccessTools.FieldRefAccess<PropTrap, float[]>("m_attackAnglesList");
        private static readonly AccessTools.FieldRef<Player, exSpriteAnimClip> s_idle =
            AccessTools.FieldRefAccess<Player, exSpriteAnimClip>("m_animationIdle");

        /// <summary>
        /// Sets m_cooldown on every attack in the trap's private attack list. A null trap, a null
        /// list and null entries are all ignored, so the call is a no-op on an unset trap.
        /// </summary>
        public static void SetLiveCooldown(PropTrap trap, float cooldown)
        {
            if (trap == null)
                return;
            List<AttackData> attacks = s_trapAttacks(trap);
            if (attacks == null)
                return;
            foreach (AttackData attack in attacks)
            {
                if (attack != null)
                    attack.m_cooldown = cooldown;
            }
        }

        public static void SetAngleList(PropTrap trap, float[] angles)
        {
            // The trap keeps a reference to the caller's array rather than a copy, so later edits
            // to that array show up in the trap.
            if (trap != null)
                s_angleList(trap) = angles;
        }

        public static float[] GetAngleList(PropTrap trap)
        {
            // A null trap gives null. Otherwise the call returns whatever array the trap holds,
            // which can itself be null.
            return trap == null ? null : s_angleList(trap);
        }

        /// <summary>
        /// Swaps the player's private idle clip. It skips a null body, player or clip and any dead
        /// body. When the player is idle right now, the new clip also starts playing at once.
        /// </summary>
        public static void SetIdle(BossKit.KitBody body, exSpriteAnimClip clip)
        {
            if (body == null || body.Player == null || clip == null || !body.Alive)
                return;
            // An unchanged clip returns early, so repeated calls do not restart the idle
            // animation.
            if (s_idle(body.Player) == clip)
                return;
            s_idle(body.Player) = clip;
            if (body.Player.GetState() == Player.ePlayerState.Idle && body.Anim != null)
            {
                // Play looks clips up by name, so the clip is added to Anim first when Anim does
                // not know it yet.
                if (body.Anim.GetAnimation(clip.name) == null)
                    body.Anim.AddAnimation(clip);
                body.Anim.Play(clip.name);
            }
        }

        public static void Show(exSprite sprite, bool on)
        {
            // enabled is written only when it would change; a null sprite is ignored.
            if (sprite != null && sprite.enabled != on)
                sprite.enabled = on;
        }

        public static void EnsureCueSource(GameObject go)
        {
            // Calling this twice is harmless: the second call finds the existing AudioCueSource
            // and adds nothing. A null object is ignored.
            if (go != null && go.GetComponent<AudioCueSource>() == null)
                go.AddComponent<AudioCueSource>();
        }

        // Rebuild the only collider on an effect GameObject: every existing
        // collider is removed and replaced outright by one trigger box.
        // Returns the removed colliders for the log.
        public static string SetDamageBox(GameObject fx, Vector2 size, Vector2 centre)
        {
            List<string> removed = new List<string>();
            // Passing true includes inactive children, so disabled colliders are stripped too. fx
            // itself must not be null. Each collider is logged as Type@object, its layer and
            // trigger/solid before it is destroyed.
            foreach (Collider c in fx.GetComponentsInChildren<Collider>(true))
            {
                removed.Add(c.GetType().Name + "@" + c.gameObject.name +
                    " layer " + c.gameObject.layer + (c.isTrigger ? " trigger" : " solid"));
                // DestroyImmediate removes the collider at once rather than at the end of the
                // frame, so right after return the new box is the only collider under fx.
                UnityEngine.Object.DestroyImmediate(c);
            }
            // Only the root object's layer is set; child objects keep their own layers.
            fx.layer = 13;

            BoxCollider box = fx.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // Only x and y come from the caller; the depth along z is fixed at 50 and the centre
            // at z 0.
            box.size = new Vector3(size.x, size.y, 50f);
            box.center = new Vector3(centre.x, centre.y, 0f);
            // For one removed trigger SphereCollider on object "Fx" in layer 0, this returns
            // "SphereCollider@Fx layer 0 trigger"; with nothing removed it returns "no collider".
            return removed.Count == 0 ? "no collider" : string.Join(", ", removed.ToArray());
        }

        // An effect may hit only enemies, and must carry contact data at all.
        // Its status and spawn-on-hit are cleared.
        public static void AuditDamage(GameObject fx)
        {
            // All three checks run before anything is changed, so an effect that throws is left as
            // it was.
            DamageEffect de = fx.GetComponent<DamageEffect>();
            if (de == null)
                throw new InvalidOperationException(fx.name + " has no DamageEffect");
            // An empty contact list throws, while null entries inside a non-empty list are skipped
            // by the loop below.
            if (de.m_contactData == null || de.m_contactData.Count == 0)
                throw new InvalidOperationException(fx.name + " has no contact data");
            foreach (ContactData cd in de.m_contactData)
            {
                if (cd != null && cd.m_hitFriendly)
                    throw new InvalidOperationException(fx.name + " has a contact that hits friends");
            }
            Type t = typeof(DamageEffect);
            // m_status and m_statusChance are written through a lookup by name, while m_spawnOnHit
            // is assigned directly. After this, the effect applies no status and spawns nothing on
            // hit.
            BossKit.Util.Field(t, "m_status").SetValue(de, null);
            BossKit.Util.Field(t, "m_statusChance").SetValue(de, 0f);
            de.m_spawnOnHit = null;
        }

        // The effect starts from frame 0 with no random offset and spawns
        // nothing alongside it.
        public static void FixEffectStart(GameObject fx)
        {
            Effect e = fx.GetComponent<Effect>();
            // A missing Effect returns quietly, unlike AuditDamage and SetOnlyClip, which throw.
            if (e == null)
                return;
            Type t = typeof(Effect);
            // Start frame and both offsets each get a range built from the single value 0f, and
            // m_alsoSpawn is nulled.
            BossKit.Util.Field(t, "m_startFrame").SetValue(e, new MinMaxRange(0f));
            BossKit.Util.Field(t, "m_offsetX").SetValue(e, new MinMaxRange(0f));
            BossKit.Util.Field(t, "m_offsetY").SetValue(e, new MinMaxRange(0f));
            BossKit.Util.Field(t, "m_alsoSpawn").SetValue(e, null);
        }

        public static void SetOnlyClip(GameObject fx, exSpriteAnimClip clip)
        {
            exSpriteAnimation anim = fx.GetComponent<exSpriteAnimation>();
            exSprite sprite = fx.GetComponent<exSprite>();
            // Both components are checked before any change, so a failing call leaves fx as it
            // was.
            if (anim == null || sprite == null)
                throw new InvalidOperationException(fx.name + " has no exSprite or exSpriteAnimation");
            // A fresh list holding only this clip replaces the old one, so every other clip is
            // gone from this animation.
            anim.animations = new List<exSpriteAnimClip> { clip };
            anim.defaultAnimation = clip;
            Effect e = fx.GetComponent<Effect>();
            if (e != null)
            {
                // The Effect's own default animation is nulled, and its per-angle animations are
                // replaced by an empty list rather than null.
                BossKit.Util.Field(typeof(Effect), "m_animationDefault").SetValue(e, null);
                BossKit.Util.Field(typeof(Effect), "m_angleAnimations").SetValue(e, new List<AnimAngle>());
            }
            // Shows the clip's first frame at once; the clip must have at least one frameInfo, or
            // the index throws.
            sprite.SetSprite(clip.frameInfos[0].atlas, clip.frameInfos[0].index, true);
            // Anchor and offset are reset whatever the sprite had before, centring the clip on the
            // object.
            sprite.anchor = exPlane.Anchor.MidCenter;
            sprite.offset = Vector2.zero;
        }

        public static float Sign(float x)
        {
            // Zero maps to 1, and so does negative zero, since -0f >= 0f. The result is never 0:
            // Sign(0) is 1, Sign(-0.5) is -1, and NaN gives -1 because the comparison fails.
            return x >= 0f ? 1f : -1f;
        }
    }
}
