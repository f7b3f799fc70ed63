/*
 * Connects the game to the kit's own registries through Harmony hooks on boss selection, room
 * spawning, player physics, damage, status effects, movement and bot trap behaviour. Every hook
 * body sits in a try/catch that logs once through Kit.Log. Each prefix then returns true, so the
 * original method still runs when the kit fails. Most lookups key dictionaries by Unity instance
 * ID, and several hooks test a dictionary's Count first to skip the lookup when nothing is
 * registered. Private game fields are read and written through the FieldRef accessors at the end
 * of the class.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BossKit
{
    internal static class KitPatches
    {
        // ====== Rotation ============================================================
        [HarmonyPatch(typeof(SystemGame), "OnStartGame"), HarmonyPostfix]
        private static void RollBoss()
        {
            // Runs as a postfix, after the game's own start logic. A failed roll is logged and the
            // game start continues unchanged.
            try { Rotation.Roll(); }
            catch (Exception e) { Kit.Log.WarnOnce("roll boss", e); }
        }

        // CalcNextBoss decides what runs. The vanilla pick is recorded before the labyrinth
        // plugin's postfix, and ours is decided after it.
        [HarmonyPatch(typeof(SystemGame), "CalcNextBoss"), HarmonyPostfix, HarmonyPriority(800), HarmonyBefore("com.selsavo.labyrinthboss")]
        private static void RecordVanillaPick(Boss __result)
        {
            // Priority 800 and HarmonyBefore order this postfix ahead of the labyrinth plugin's,
            // so __result here is still the value CalcNextBoss itself produced.
            try { Rotation.Record(__result); }
            catch (Exception e) { Kit.Log.WarnOnce("record pick", e); }
        }

        /// <summary>
        /// Priority.Last together with HarmonyAfter places this postfix behind the other postfixes.
        /// Whatever Decide writes through the ref parameter is then what CalcNextBoss's caller
        /// receives.
        /// </summary>
        [HarmonyPatch(typeof(SystemGame), "CalcNextBoss"), HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("com.selsavo.labyrinthboss")]
        private static void DecideBoss(ref Boss __result)
        {
            try { Rotation.Decide(ref __result); }
            catch (Exception e) { Kit.Log.WarnOnce("decide boss", e); }
        }

        /// <summary>
        /// The explicit Type array selects the SpawnInRoom overload that takes a prefab and a
        /// position.
        /// </summary>
        [HarmonyPatch(typeof(Room), nameof(Room.SpawnInRoom), new Type[] { typeof(GameObject), typeof(Vector3) }), HarmonyPostfix]
        private static void EnsureBossComponent(GameObject prefab, GameObject __result)
        {
            try
            {
                if (prefab == null || __result == null)
                {
                    return;
                }
                // Maps the spawned prefab back to the boss context whose template it is. Prefabs
                // that belong to no kit boss get null here, and the hook returns.
                BossContext ctx = Kit.ContextOfTemplate(prefab);
                if (ctx == null || ctx.BossType == null)
                {
                    return;
                }
                // The component is added only when it is missing, so an instance that already
                // carries it does not get a second copy.
                if (__result.GetComponent(ctx.BossType) == null)
                {
                    ctx.Log.Warn("The boss component was not copied with the template; adding it");
                    __result.AddComponent(ctx.BossType);
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("ensure boss component", e); }
        }

        // A room the kit marks may skip the pathfinding cache rebuild.
        [HarmonyPatch(typeof(Room), nameof(Room.InitPathfinder)), HarmonyPrefix]
        private static bool SkipCleanRebuild(Room __instance)
        {
            // A prefix that returns false skips InitPathfinder. If the check throws, true is
            // returned and the rebuild runs as normal.
            try { return !KitRoom.SkipRebuild(__instance); }
            catch (Exception e) { Kit.Log.WarnOnce("pathfinder cache", e); return true; }
        }

        // The game pulls a player back when it stays outside its room. A body kept in its
        // room has that counter cleared every physics update while it is alive.
        [HarmonyPatch(typeof(Player), "FixedUpdate"), HarmonyPrefix]
        private static void KeepInRoom(Player __instance)
        {
            try
            {
                KitBody body;
                int id = __instance.GetInstanceID();
                // A player found in ByPlayer always returns here, whether or not its counter was
                // cleared. KeptInRoom is therefore consulted only for players that have no body
                // entry.
                if (KitBody.ByPlayer.Count > 0 && KitBody.ByPlayer.TryGetValue(id, out body) && body != null)
                {
                    if (body.KeepInRoom && body.Alive)
                    {
                        // Writes the game's private outside-room frame counter through the
                        // FieldRef, before the original FixedUpdate reads it.
                        s_outsideFrames(__instance) = 0;
                    }
                    return;
                }
                KitBoss boss;
                // Unlike the body branch, this registry has no Alive test; any non-null entry
                // clears the counter.
                if (KitBodies.KeptInRoom.Count > 0 && KitBodies.KeptInRoom.TryGetValue(id, out boss) && boss != null)
                {
                    s_outsideFrames(__instance) = 0;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("keep in room", e); }
        }

        // A body may say its own attacks do not stun.
        [HarmonyPatch(typeof(Player), nameof(Player.Stun)), HarmonyPrefix]
        private static bool StunGuard(Player __instance)
        {
            try
            {
                KitBody body;
                if (KitBody.ByPlayer.Count > 0 && KitBody.ByPlayer.TryGetValue(__instance.GetInstanceID(), out body) && body != null && body.GuardStuns)
                {
                    // When a body guards stuns, AllowStun alone decides: false skips the original
                    // Stun. Players without such a body fall through to true.
                    return body.AllowStun;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("stun guard", e); }
            return true;
        }

        // ====== Damage and hostility filters ========================================
        // One guarded prefix for every registered filter. Filters run only for hits the game
        // would otherwise allow. Cancel turns the hit into a miss.
        [HarmonyPatch(typeof(Health), nameof(Health.Damage)), HarmonyPrefix]
        private static bool DamageFilter(Health __instance, DamageInfo damage, bool hitFriendly, ref bool __result)
        {
            try
            {
                // Fast path: with no filters registered, every hit goes straight to the original
                // Damage.
                if (!KitHealth.HasFilters)
                {
                    return true;
                }
                HitFilter filter = KitHealth.FilterOf(__instance);
                // CanDamage is asked with the same hitFriendly flag, so a hit the game would
                // reject reaches the original untouched and is refused there, not by a filter.
                if (filter == null || damage == null || damage.m_source == null
                    || !__instance.CanDamage(damage.m_source, hitFriendly, false))
                {
                    return true;
                }
                if (filter(__instance, damage, hitFriendly) == HitVerdict.Cancel)
                {
                    // Callers see false, as for a miss, and returning false skips the original
                    // Damage, so no damage is applied. Any other verdict lets the original run.
                    __result = false;
                    return false;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("damage filter", e); }
            return true;
        }

        // A body may refuse status effects. Returning false simply never attaches the effect.
        [HarmonyPatch(typeof(PlayerStatusManager), "AddStatus"), HarmonyPrefix]
        private static bool RefuseStatus(PlayerStatusManager __instance)
        {
            try
            {
                if (KitBody.ByGameObject.Count == 0)
                {
                    return true;
                }
                // The status manager's owning GameObject is read from its private field and
                // matched by instance ID against the bodies.
                GameObject owner = s_statusOwner(__instance);
                KitBody body;
                if (owner != null && KitBody.ByGameObject.TryGetValue(owner.GetInstanceID(), out body)
                    && body != null && body.RefuseStatuses)
                {
                    // Skipping AddStatus means the effect is never attached, and no later removal
                    // is needed.
                    return false;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("refuse status", e); }
            return true;
        }

        // ====== Motion ==============================================================
        // Runs after the game's own FixedUpdate, so the override that comes back is the
        // final word for the frame.
        [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate"), HarmonyPostfix]
        private static void VelocityOverride(PlayerMovement __instance)
        {
            try
            {
                if (KitBody.ByMovement.Count == 0)
                {
                    return;
                }
                KitBody body;
                if (!KitBody.ByMovement.TryGetValue(__instance.GetInstanceID(), out body)
                    || body == null || body.VelocityOverride == null || !body.Alive)
                {
                    return;
                }
                // The override returns null to leave the game's velocity as computed for this
                // frame.
                Vector3? v = body.VelocityOverride();
                if (v.HasValue)
                {
                    Rigidbody rb = s_moveBody(__instance);
                    if (rb != null)
                    {
                        // Only x and y are taken from the override, and z is forced to 0, which
                        // keeps the body in the 2D plane.
                        rb.velocity = new Vector3(v.Value.x, v.Value.y, 0f);
                    }
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("velocity override", e); }
        }

        // ====== Bot aiming and the human-only rule ==================================
        private static KitStation StationOf(BotTrap bot)
        {
            // Prefers the trap the bot holds in its private field, falling back to a PropTrap on
            // the bot's own object. KitStations.Of yields null for traps that are not stations.
            PropTrap trap = s_botTrap(bot);
            if (trap == null)
            {
                trap = bot.GetComponent<PropTrap>();
            }
            return KitStations.Of(trap);
        }

        /// <summary>
        /// A vanilla "no" always wins. When the spec does not ask for line of sight, a vanilla
        /// "yes" is enough.
        /// </summary>
        private static bool DefaultCanHit(KitStation st, Player hero, bool vanilla)
        {
            if (!vanilla)
            {
                return false;
            }
            if (!st.Spec.LineOfSight)
            {
                return true;
            }
            // The ray starts 6 units above the station. It ends at the bot's current aim override,
            // or else 8 units above the hero. Both points and 512 are passed to KitGeom.LineClear
            // as is.
            Vector2 from = (Vector2)st.transform.position + new Vector2(0f, 6f);
            Vector2 to = st.BotAimPoint.HasValue ? st.BotAimPoint.Value
                                                 : (Vector2)hero.transform.position + new Vector2(0f, 8f);
            return KitGeom.LineClear(from, to, 512);
        }

        /// <summary>
        /// Order of precedence: blocked station states refuse outright, then a spec CanHit replaces
        /// everything else (the vanilla answer is ignored), then a group seat defers to its group,
        /// then the default rule applies.
        /// </summary>
        internal static bool StationCanHit(KitStation st, Player hero, bool vanilla)
        {
            if (st.Spec.HumanOnly || st.IsFollower || st.Retired || st.Dormant)
            {
                return false;
            }
            if (st.Spec.CanHit != null)
            {
                return st.Spec.CanHit(st, hero);
            }
            if (st.Group != null && st.Group.Seat == st)
            {
                return st.Group.DefaultSeatCanHit(hero);
            }
            return DefaultCanHit(st, hero, vanilla);
        }

        [HarmonyPatch(typeof(BotTrap), "CanTrapHitHero"), HarmonyPostfix]
        private static void BotCanHit(BotTrap __instance, ref bool __result)
        {
            try
            {
                KitStation st = StationOf(__instance);
                if (st == null)
                {
                    return;
                }
                // Stored before being overwritten, so the game's own answer stays readable on the
                // station.
                st.VanillaCanHit = __result;
                Player hero = Util.Hero();
                if (hero == null)
                {
                    // With no hero there is nothing to hit, so kit stations always report false.
                    __result = false;
                    return;
                }
                __result = StationCanHit(st, hero, __result);
            }
            catch (Exception e) { Kit.Log.WarnOnce("bot can hit", e); }
        }

        [HarmonyPatch(typeof(BotTrap), "ShouldEnterTrap"), HarmonyPostfix]
        private static void BotShouldEnter(BotTrap __instance, ref bool __result)
        {
            try
            {
                // Only a "yes" from the game is reconsidered. This hook can cancel entry but never
                // allows an entry the game refused.
                if (!__result)
                {
                    return;
                }
                KitStation st = StationOf(__instance);
                if (st == null)
                {
                    return;
                }
                if (st.Spec.HumanOnly || st.IsFollower || st.Retired || st.Dormant)
                {
                    __result = false;
                    return;
                }
                Player hero = Util.Hero();
                if (hero == null)
                {
                    __result = false;
                    return;
                }
                // Without a ShouldEnter delegate this calls CanTrapHitHero, which is itself
                // patched by BotCanHit. Entry therefore follows StationCanHit.
                __result = st.Spec.ShouldEnter != null ? st.Spec.ShouldEnter(st, hero) : __instance.CanTrapHitHero();
            }
            catch (Exception e) { Kit.Log.WarnOnce("bot should enter", e); }
        }

        [HarmonyPatch(typeof(BotTrap), "ShouldExitTrap"), HarmonyPostfix]
        private static void BotShouldExit(BotTrap __instance, ref bool __result)
        {
            try
            {
                // Only a "stay" is reconsidered. The hook can force an exit but never cancels one
                // the game asked for.
                if (__result)
                {
                    return;
                }
                KitStation st = StationOf(__instance);
                if (st == null)
                {
                    return;
                }
                if (st.Spec.HumanOnly || st.IsFollower || st.Retired)
                {
                    __result = true;
                    return;
                }
                if (st.Spec.ShouldExit != null)
                {
                    Player hero = Util.Hero();
                    // A missing hero forces the exit without calling the delegate.
                    __result = hero == null || st.Spec.ShouldExit(st, hero);
                    return;
                }
                // Compares the game's hero-out-of-range timer with the spec's idle limit. For
                // example, with ExitAfterIdle 3, a timer of 3.5 forces the exit and a timer of 3
                // does not.
                if (s_outOfRange(__instance) > st.Spec.ExitAfterIdle)
                {
                    __result = true;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("bot should exit", e); }
        }

        // Only an explicit aim override is acted on.
        [HarmonyPatch(typeof(BotTrap), "UpdateTarget", new Type[] { }), HarmonyPostfix]
        private static void BotAim(BotTrap __instance)
        {
            try
            {
                // When Bot.SetTarget was not found by reflection, the hook does nothing.
                if (s_setTarget == null)
                {
                    return;
                }
                KitStation st = StationOf(__instance);
                if (st == null)
                {
                    return;
                }
                // Cleared on every UpdateTarget, so DefaultCanHit never aims its line-of-sight
                // check at a point from an earlier update.
                st.BotAimPoint = null;
                if (st.Spec.BotAim == null)
                {
                    return;
                }
                Player hero = Util.Hero();
                if (hero == null)
                {
                    return;
                }
                Vector2? point = st.Spec.BotAim(st, hero);
                if (point.HasValue)
                {
                    // Sets the bot's target through the reflected method; the Vector2 is boxed
                    // into the argument array.
                    s_setTarget.Invoke(__instance, new object[] { point.Value });
                    // Kept on the station so that DefaultCanHit traces line of sight to the same
                    // point the bot aims at.
                    st.BotAimPoint = point.Value;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("bot aim", e); }
        }

        [HarmonyPatch(typeof(PropTrap), nameof(PropTrap.GetCanAction), new Type[] { typeof(PlayerData), typeof(bool) }), HarmonyPostfix]
        private static void TrapCanAction(PropTrap __instance, PlayerData actioner, ref bool __result)
        {
            try
            {
                // Only a "yes" is narrowed, and the station lookup is skipped entirely when no
                // stations exist.
                if (!__result || !KitStations.Any)
                {
                    return;
                }
                KitStation st = KitStations.Of(__instance);
                // These station states refuse every actioner, humans included.
                if (st != null && (st.IsFollower || st.Retired || st.Dormant))
                {
                    __result = false;
                    return;
                }
                // Bots are refused when the station's spec is human-only, or when the prop itself
                // is registered as human-only; the second test also covers props that are not
                // stations.
                if (actioner != null && actioner.IsBot && (st != null && st.Spec.HumanOnly || KitStations.IsHumanOnlyProp(__instance)))
                {
                    __result = false;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("trap can action", e); }
        }

        // PropFodder needs its own hook for the human-only rule.
        [HarmonyPatch(typeof(PropFodder), nameof(PropFodder.GetCanAction), new Type[] { typeof(PlayerData), typeof(bool) }), HarmonyPostfix]
        private static void FodderCanAction(PropFodder __instance, PlayerData actioner, ref bool __result)
        {
            try
            {
                // Same human-only test as for traps. Fodder props have no station lookup, so only
                // the prop registry is consulted.
                if (__result && actioner != null && actioner.IsBot && KitStations.IsHumanOnlyProp(__instance))
                {
                    __result = false;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("fodder can action", e); }
        }

        [HarmonyPatch(typeof(PropTrap), "GetActionCenterPoint"), HarmonyPostfix]
        private static void ActionCentre(PropTrap __instance, ref Vector2 __result)
        {
            try
            {
                KitStation st = KitStations.Of(__instance);
                if (st != null && st.Spec.ActionCentreLocal.HasValue)
                {
                    // The local offset is added to the world position without rotation or scale.
                    // For example, a trap at (10, 2) with offset (0, 3) acts at (10, 5).
                    __result = (Vector2)__instance.transform.position + st.Spec.ActionCentreLocal.Value;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("action centre", e); }
        }

        // A station trap that is no longer inhabited drops any actioner reference left behind.
        [HarmonyPatch(typeof(PropTrap), nameof(PropTrap.ReleasePlayer)), HarmonyPostfix]
        private static void ClearStaleActioner(PropTrap __instance)
        {
            try
            {
                // Checked after ReleasePlayer has run. The actioner field is cleared only for kit
                // stations that report no inhabitant.
                if (__instance != null && !__instance.GetInhabited() && KitStations.Of(__instance) != null)
                {
                    s_trapActioner(__instance) = null;
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("clear stale actioner", e); }
        }

        /// <summary>
        /// Bound once, by field name, when the class is initialized. The hooks above read and write
        /// the game's private fields through these accessors.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> s_outsideFrames =
            AccessTools.FieldRefAccess<Player, int>("m_fodderOutsideRoomFrames");
        private static readonly AccessTools.FieldRef<PlayerStatusManager, GameObject> s_statusOwner =
            AccessTools.FieldRefAccess<PlayerStatusManager, GameObject>("m_gameObject");
        private static readonly AccessTools.FieldRef<PlayerMovement, Rigidbody> s_moveBody =
            AccessTools.FieldRefAccess<PlayerMovement, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<BotTrap, PropTrap> s_botTrap =
            AccessTools.FieldRefAccess<BotTrap, PropTrap>("m_trap");
        private static readonly AccessTools.FieldRef<BotTrap, float> s_outOfRange =
            AccessTools.FieldRefAccess<BotTrap, float>("m_heroOutOfRangeTime");
        /// <summary>
        /// AccessTools.Method gives null when no matching SetTarget exists, which BotAim tests
        /// before using it.
        /// </summary>
        private static readonly MethodInfo s_setTarget =
            AccessTools.Method(typeof(Bot), "SetTarget", new Type[] { typeof(Vector2) });
        private static readonly AccessTools.FieldRef<PropTrap, Player> s_trapActioner =
            AccessTools.FieldRefAccess<PropTrap, Player>("m_actioner");
    }
}
