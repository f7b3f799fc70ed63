using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Station templates: a vanilla trap cloned under the boss's holder, reskinned with the
    /// boss's six state clips, and its attack, aim, cooldown and prompts set.
    /// </summary>
    public static class StationTemplates
    {
        public static GameObject CloneTrap(BossContext ctx, string vanillaTrap, string newName)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            GameObject go = KitTemplates.Clone(vanillaTrap, newName, ctx.Holder);
            if (go.GetComponent<PropTrap>() == null) throw new InvalidOperationException(vanillaTrap + " has no PropTrap");
            return go;
        }

        /// <summary>
        /// Swaps every vanilla clip named after a trap state ('&lt;x&gt;_&lt;state&gt;' or the bare
        /// state) for the given state's clip, and throws when fewer than
        /// <paramref name="minSwapped"/> were swapped, since the station would still show vanilla
        /// art. State clips the trap had no slot for are added to its animation.
        /// </summary>
        public static void Reskin(GameObject station, Dictionary<string, exSpriteAnimClip> stateClips, int minSwapped)
        {
            if (station == null) throw new ArgumentNullException("station");
            if (stateClips == null) throw new ArgumentNullException("stateClips");
            int swapped = KitArt.SwapClips(station, clip =>
            {
                foreach (var kv in stateClips)
                    if (clip.name.EndsWith("_" + kv.Key, StringComparison.OrdinalIgnoreCase)
                        || clip.name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                return clip;
            });
            if (swapped < minSwapped)
                throw new InvalidOperationException(station.name + ": only " + swapped + " trap clips were reskinned, " + minSwapped + " needed");

            var anim = station.GetComponent<exSpriteAnimation>();
            if (anim != null)
            {
                // Retire looks for the greyedOut clip among the animation's clips.
                foreach (exSpriteAnimClip c in stateClips.Values)
                    if (c != null && (anim.animations == null || !anim.animations.Contains(c)))
                        anim.AddAnimation(c);
            }
            exSpriteAnimClip inactive;
            var sprite = station.GetComponent<exSprite>();
            // The first inactive frame is shown at once, before any state plays.
            if (sprite != null && stateClips.TryGetValue("inactive", out inactive) && inactive != null
                && inactive.frameInfos != null && inactive.frameInfos.Count > 0)
                sprite.SetSprite(inactive.frameInfos[0].atlas, inactive.frameInfos[0].index, true);
        }

        /// <summary>
        /// Makes the trap a lever: its attacks keep their clips but lose their sound and damage
        /// effects, and get the cooldown.
        /// </summary>
        public static void StripAttacks(GameObject station, float cooldown)
        {
            PropTrap trap = TrapOf(station);
            foreach (AttackData a in Attacks(trap))
            {
                a.m_cooldown = cooldown;
                a.m_sound = null;
            }
            Util.Set(trap, "m_attackDamageEffects", new List<DamageEffectData>());
        }

        public static void SetCooldown(GameObject station, float cooldown)
        {
            foreach (AttackData a in Attacks(TrapOf(station)))
                a.m_cooldown = cooldown;
        }

        /// <summary>
        /// The trap's aim: the initial angle; whether the aim holds still while an attack is
        /// active; fixed <paramref name="angles"/> to pick from, or else an arc
        /// <paramref name="range"/> (min, max degrees); and the step the aim snaps to
        /// (<paramref name="rangeFrame"/>, 0 or null for none).
        /// </summary>
        public static void SetAim(GameObject station, float initial, bool lockWhileAttackActive, float[] angles = null,
                                  Vector2? range = null, float? rangeFrame = null)
        {
            PropTrap trap = TrapOf(station);
            Util.Set(trap, "m_attackAngleInitial", initial);
            Util.Set(trap, "m_lockAngleWhileAttackActive", lockWhileAttackActive);
            Util.Set(trap, "m_attackAnglesList", angles ?? new float[0]);
            // A zero arc means no arc: the aim is free, or picked from the angle list.
            Util.Set(trap, "m_attackAngleRange", range ?? Vector2.zero);
            Util.Set(trap, "m_attackAngleRangeFrame", rangeFrame ?? 0f);
        }

        /// <summary>Whether the trap shows its aim direction indicator while worked.</summary>
        public static void SetIndicator(GameObject station, bool on)
        {
            Util.Set(TrapOf(station), "m_useDirectionIndicator", on);
        }

        /// <summary>Whether a player may enter the trap while its Action is disabled.</summary>
        public static void SetEnterWhileDisabled(GameObject station, bool on)
        {
            Util.Set(TrapOf(station), "m_allowEnterWhileDisabled", on);
        }

        /// <summary>
        /// Why the station's Action would never fire its attack, or null when nothing is wrong:
        /// no trap, no state machine, no attack, an attack without a clip, or, for a trap with
        /// damage effects, an action clip without an AnimAttack event to spawn them.
        /// </summary>
        public static string AttackEventProblem(GameObject station)
        {
            if (station == null) return "there is no station";
            PropTrap trap = station.GetComponent<PropTrap>();
            if (trap == null) return "it has no PropTrap";
            if (station.GetComponent<AnimStateMachine>() == null) return "it has no AnimStateMachine, so it never enters Action";
            List<AttackData> attacks = Util.Get<List<AttackData>>(trap, "m_attacks");
            if (attacks == null || attacks.Count == 0) return "its trap has no attack";
            List<DamageEffectData> effects = Util.Get<List<DamageEffectData>>(trap, "m_attackDamageEffects");
            // A lever (no effects) fires through its Action state alone.
            bool lever = effects == null || effects.Count == 0;
            for (int i = 0; i < attacks.Count; i++)
            {
                exSpriteAnimClip clip = attacks[i] != null ? attacks[i].m_animationFront : null;
                if (clip == null) return "its attack " + i + " has no action clip";
                if (!lever && (clip.eventInfos == null || !clip.eventInfos.Any(e => e != null && e.methodName == "AnimAttack")))
                    return "its action clip " + clip.name + " has no AnimAttack event, so its effects never spawn";
            }
            return null;
        }

        private static PropTrap TrapOf(GameObject station)
        {
            if (station == null) throw new ArgumentNullException("station");
            PropTrap trap = station.GetComponent<PropTrap>();
            if (trap == null) throw new InvalidOperationException(station.name + " has no PropTrap");
            return trap;
        }

        private static IEnumerable<AttackData> Attacks(PropTrap trap)
        {
            List<AttackData> list = Util.Get<List<AttackData>>(trap, "m_attacks");
            return list != null ? list.Where(a => a != null) : Enumerable.Empty<AttackData>();
        }
    }
}
