using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>
    /// Harmony patches: boss selection in the game flow, the arena's shared pathfinder,
    /// bot behaviour at the mod's stations and trap groups, and keeping Asterion in his arena.
    /// </summary>
    internal static class Patches
    {
        /// <summary>the one room the whole arena is built in, while the boss is alive</summary>
        internal static Room ArenaRoom;

        // What this run's boss is. Decided when the run starts (see RollBoss), so the
        // pick is fixed for the whole run.
        private static bool s_runIsAsterion;

        /// <summary>
        /// Set by the Update prefix and read and cleared by the postfix of the same BotTrap, so it
        /// only lives for one Update call; the postfix matches on the instance, so another bot's
        /// Update in between cannot be mistaken for this one.
        /// </summary>
        private static BotTrap s_pressBot;
        private static float s_pressTimer;

        private static readonly Dictionary<int, Station> s_stations = new Dictionary<int, Station>();

        /// <summary>Asterion components by the instance id of their Player</summary>
        private static readonly Dictionary<int, Asterion> s_asterion = new Dictionary<int, Asterion>();

        // Private fields of the bot, trap and player the patches read or write.
        private static readonly AccessTools.FieldRef<BotTrap, PropTrap> s_botTrap =
            AccessTools.FieldRefAccess<BotTrap, PropTrap>("m_trap");
        /// <summary>
        /// Offset from the leader trap to the point it aims at; written every Update by
        /// BotGroupAim.
        /// </summary>
        private static readonly AccessTools.FieldRef<Bot, Vector2> s_botAttackPosOffset =
            AccessTools.FieldRefAccess<Bot, Vector2>("m_attackPosOffset");
        private static readonly AccessTools.FieldRef<PropTrap, Quaternion> s_trapAttackRot =
            AccessTools.FieldRefAccess<PropTrap, Quaternion>("m_attackRot");
        private static readonly AccessTools.FieldRef<BotTrap, float> s_attackDelay =
            AccessTools.FieldRefAccess<BotTrap, float>("m_attackDelayTimer");
        private static readonly AccessTools.FieldRef<BotTrap, float> s_outOfRange =
            AccessTools.FieldRefAccess<BotTrap, float>("m_heroOutOfRangeTime");
        private static readonly AccessTools.FieldRef<PropTrap, Player> s_trapActioner =
            AccessTools.FieldRefAccess<PropTrap, Player>("m_actioner");
        /// <summary>the frames counter that makes a player drop out of a room he is
        /// outside of - clearing it keeps Asterion in his arena</summary>
        private static readonly AccessTools.FieldRef<Player, int> s_outsideFrames =
            AccessTools.FieldRefAccess<Player, int>("m_fodderOutsideRoomFrames");

        /// <summary>set when the mod changes the arena's walls, so the next
        /// InitPathfinder in the arena rebuilds the links</summary>
        private static bool s_pathfinderDirty = true;

        // ---------------------------------------------------------------
        // Stations register themselves with the patches
        // ---------------------------------------------------------------

        public static void RegisterStation(Station s)
        {
            // Keyed by the trap's instance id, so a second station on the same trap replaces the
            // first; a station without a trap is never registered and bots treat it as a plain
            // trap.
            if (s.Trap != null) s_stations[s.Trap.GetInstanceID()] = s;
        }

        public static void UnregisterStation(Station s)
        {
            // Null-checked because this may run while the station or its trap is already being
            // destroyed.
            if (s != null && s.Trap != null) s_stations.Remove(s.Trap.GetInstanceID());
        }

        public static void RegisterAsterion(Asterion a)
        {
            Player p = a.GetComponent<Player>();
            // Keyed by the Player's id, not the Asterion's, because the Player patches only get
            // the Player instance.
            if (p != null) s_asterion[p.GetInstanceID()] = a;
        }

        public static void UnregisterAsterion(Asterion a)
        {
            // Null-checked for the same reason as UnregisterStation.
            if (a == null) return;
            Player p = a.GetComponent<Player>();
            if (p != null) s_asterion.Remove(p.GetInstanceID());
        }

        /// <summary>
        /// Only raises the flag; the rebuild happens at the arena's next InitPathfinder call.
        /// </summary>
        public static void MarkPathfinderDirty() { s_pathfinderDirty = true; }

        // ---------------------------------------------------------------
        // Selecting the boss
        // ---------------------------------------------------------------

        // Decide what this run's boss is, once, when the run starts.
        [HarmonyPatch(typeof(SystemGame), "OnStartGame")]
        [HarmonyPostfix]
        private static void RollBoss()
        {
            try
            {
                // Falls back to 3 when the constants carry no boss list, so the roll still has a
                // denominator.
                int n = Singleton<Constants>.Get.m_bosses != null ? Singleton<Constants>.Get.m_bosses.Length : 3;
                switch (Plugin.Mode)
                {
                    case Plugin.RotationMode.Always: s_runIsAsterion = true; break;
                    case Plugin.RotationMode.Off: s_runIsAsterion = false; break;
                    default:
                        // Roll once per run: Asterion has Weight parts of (Weight + n).
                        float w = Mathf.Max(0f, Plugin.Weight);
                        // With n vanilla bosses and weight w, Asterion has chance w / (n + w);
                        // with 3 bosses and weight 1 that is 1/4, the same as any one vanilla
                        // boss. Weight 0 or less never picks him.
                        s_runIsAsterion = UnityEngine.Random.value < w / (n + w);
                        break;
                }
                Util.Info("New run: final boss " + (s_runIsAsterion ? "ASTERION" : "from the normal rotation"));
            }
            catch (Exception e) { Util.WarnOnce("roll boss", e); }
        }

        // Challenge mode stays vanilla; so does the tutorial.
        [HarmonyPatch(typeof(SystemGame), "CalcNextBoss")]
        [HarmonyPostfix]
        private static void PickBoss(ref Boss __result)
        {
            try
            {
                // Templates.Ready guards the template read below; before the templates are built
                // the vanilla pick stands.
                if (!s_runIsAsterion || !Templates.Ready) return;
                if (SystemGame.GetIsTutorialMatch() || SystemMenu.GetChallengeMode()) return;
                // Respect a testing override already pointing at a vanilla boss
                string force = (LoaderForceBoss() ?? string.Empty).Trim();
                // An empty override, or no vanilla result, never blocks Asterion.
                if (force.Length > 0 && __result != null)
                {
                    string vanilla = __result.name;
                    // Spawned copies carry Unity's "(Clone)" suffix, which is 7 characters, so it
                    // is removed before comparing with the configured name.
                    if (vanilla.EndsWith("(Clone)", StringComparison.Ordinal))
                        vanilla = vanilla.Substring(0, vanilla.Length - 7).TrimEnd();
                    // The comparison ignores case, and a match keeps the vanilla boss the loader
                    // was told to force.
                    if (string.Equals(vanilla, force, StringComparison.OrdinalIgnoreCase)) return;
                }
                __result = Templates.BossTemplate.GetComponent<Boss>();
            }
            catch (Exception e) { Util.WarnOnce("pick boss", e); }
        }

        private static string LoaderForceBoss()
        {
            PluginInfo info;
            // The loader is a soft dependency, so its absence just means no override.
            if (!Chainloader.PluginInfos.TryGetValue("com.modder.crawlmodloader", out info)) return null;
            if (info.Instance == null) return null;
            try
            {
                // The indexer throws when the key is not bound, so any failure is read as no
                // override.
                var entry = info.Instance.Config[new BepInEx.Configuration.ConfigDefinition("Testing", "ForceBoss")];
                return entry != null ? entry.BoxedValue as string : null;
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------
        // Keeping the arena's pathfinding links alive
        // ---------------------------------------------------------------

        // The arena keeps its existing pathfinder unless the mod has changed its walls;
        // every other room builds normally.
        [HarmonyPatch(typeof(Room), "InitPathfinder")]
        [HarmonyPrefix]
        private static bool SkipCleanRebuild(Room __instance)
        {
            // Every other room takes the game's normal path.
            if (ArenaRoom == null || __instance != ArenaRoom) return true;
            // Returning false skips the rebuild and keeps the existing pathfinder; this only
            // happens when one exists and nothing has marked the walls changed.
            if (!s_pathfinderDirty && __instance.GetPathfinder() != null) return false;
            // Cleared before the rebuild runs, so one rebuild covers every MarkPathfinderDirty
            // call made before it.
            s_pathfinderDirty = false;
            return true;
        }

        // ---------------------------------------------------------------
        // Bots at the mod's stations and trap groups
        // ---------------------------------------------------------------

        private static Station StationOf(BotTrap bot)
        {
            PropTrap pt = s_botTrap(bot);
            if (pt == null) return null;
            Station st;
            return s_stations.TryGetValue(pt.GetInstanceID(), out st) ? st : null;
        }

        // Whether a bot at this station can hit the hero: a grouped trap asks its
        // group for a solution, a single trap also needs a clear line to the hero,
        // a lever must be worth pulling.
        [HarmonyPatch(typeof(BotTrap), "CanTrapHitHero")]
        [HarmonyPostfix]
        private static void BotCanHit(BotTrap __instance, ref bool __result)
        {
            try
            {
                Station st = StationOf(__instance);
                if (st == null) return;
                Player hero = Util.Hero();
                if (hero == null) { __result = false; return; }
                // Aims at a point 8 units above the hero's origin, not at his feet.
                Vector3 hp = hero.transform.position + new Vector3(0f, 8f, 0f);

                switch (st.StationKind)
                {
                    case Station.Kind.Trap:
                        if (st.Group != null)
                        {
                            // every member of a group targets the same solution
                            __result = st.Group.GetSolution() != null;
                        }
                        else if (__result)
                        {
                            Vector3 origin = st.transform.position + new Vector3(0f, 6f, 0f);
                            // Both ends are flattened to z = 0 so depth differences cannot let the
                            // ray pass around walls. 512 is the layer mask for the linecast.
                            origin.z = 0f;   // test in the z = 0 plane
                            hp.z = 0f;
                            __result = !Physics.Linecast(origin, hp, 512, QueryTriggerInteraction.Ignore);
                        }
                        break;
                    case Station.Kind.Lever:
                        // While aiming, the hero must be within 44 of the gate; the looser 90 is
                        // used when entering and staying, so a bot steps in early and only pulls
                        // when close.
                        __result = LeverWorthPulling(st, hero, 44f);
                        break;
                    default:
                        __result = false; break;  // the horn is never aimed at
                }
            }
            catch (Exception e) { Util.WarnOnce("bot can hit", e); }
        }

        private static bool LeverWorthPulling(Station st, Player hero, float heroRange)
        {
            LabyrinthBoss boss = LabyrinthBoss.Current;
            Gate g = boss != null ? boss.GateAt(st.GateIndex) : null;
            Asterion a = boss != null ? boss.Body : null;
            // Only an open gate with a living Asterion is worth pulling.
            if (g == null || g.Closed || a == null || !a.Alive) return false;
            Vector2 dp = hero.transform.position;
            Vector2 gp = g.WorldRect.center;
            if ((dp - gp).sqrMagnitude > heroRange * heroRange) return false;
            // The hero must also be within 120 of Asterion; the checks compare squared distances
            // to avoid a square root.
            return ((Vector2)a.transform.position - dp).sqrMagnitude < 120f * 120f;
        }

        // Whether a bot should step into this station right now.
        [HarmonyPatch(typeof(BotTrap), "ShouldEnterTrap")]
        [HarmonyPostfix]
        private static void BotShouldEnter(BotTrap __instance, ref bool __result)
        {
            try
            {
                // Only narrows the game's answer; a refusal from the game always stands.
                if (!__result) return;
                Station st = StationOf(__instance);
                if (st == null) return;
                switch (st.StationKind)
                {
                    case Station.Kind.Lever:
                        {
                            Player hero = Util.Hero();
                            __result = hero != null && LeverWorthPulling(st, hero, 90f);
                        }
                        break;
                    case Station.Kind.Horn:
                        __result = false; break;  // bots never take the horn
                    default:
                        if (st.Group != null)
                        {
                            TrapGroup g = st.Group;
                            // A bot only joins a live group that has no leader yet and has a shot
                            // lined up, so at most one bot drives each group.
                            __result = g.Live && g.Leader == null && g.GetSolution() != null;
                        }
                        else
                            __result = __instance.CanTrapHitHero();
                        break;
                }
            }
            catch (Exception e) { Util.WarnOnce("bot should enter", e); }
        }

        // The group's leader aims at the solution's nozzle before the game's own Update
        // runs; its attack delay is noted so the postfix can tell whether it pressed.
        [HarmonyPatch(typeof(BotTrap), "Update")]
        [HarmonyPrefix]
        private static void BotGroupAim(BotTrap __instance)
        {
            try
            {
                s_pressBot = null;
                Station st = StationOf(__instance);
                if (st == null || st.Group == null || st.Group.Leader != st.Trap) return;
                s_pressBot = __instance;
                // The attack delay is saved before Update so the postfix can see whether this
                // Update started an attack.
                s_pressTimer = s_attackDelay(__instance);

                TrapGroup.Solution sol = st.Group.GetSolution();
                s_botAttackPosOffset(__instance) = sol != null
                    ? sol.Nozzle - (Vector2)st.Trap.transform.position
                    : st.Trap.GetAttackSpawnNode(-1);
            }
            catch (Exception e) { Util.WarnOnce("bot group aim", e); }
        }

        [HarmonyPatch(typeof(BotTrap), "Update")]
        [HarmonyPostfix]
        private static void BotGroupPressed(BotTrap __instance)
        {
            if (s_pressBot != __instance) return;
            s_pressBot = null;
            try
            {
                // A rise in the delay timer means the game fired during this Update; that is
                // counted as a press by the group.
                if (s_attackDelay(__instance) > s_pressTimer)
                {
                    Station st = StationOf(__instance);
                    LabyrinthBoss boss = LabyrinthBoss.Current;
                    if (st != null && st.Group != null && boss != null)
                        boss.NoteBotPress(st.Group);
                }
            }
            catch (Exception e) { Util.WarnOnce("bot group pressed", e); }
        }

        // Only the group's leader fires, once its rotation has reached the solution's
        // aim and no other group has fired in the last 0.35 s.
        [HarmonyPatch(typeof(BotTrap), "GetShouldTryAttacking")]
        [HarmonyPostfix]
        private static void BotGroupFire(BotTrap __instance, ref bool __result)
        {
            try
            {
                Station st = StationOf(__instance);
                if (st == null || st.Group == null) return;
                TrapGroup g = st.Group;
                // Members that are not the leader get no solution, so they never fire on their
                // own.
                TrapGroup.Solution sol = g.Leader == st.Trap ? g.GetSolution() : null;
                if (sol == null) { __result = false; return; }
                float facing = s_trapAttackRot(st.Trap).eulerAngles.z;
                LabyrinthBoss boss = LabyrinthBoss.Current;
                // Fires only when the facing is within 0.5 degrees of the aim; DeltaAngle handles
                // the wrap at 360.
                bool arrived = Mathf.Abs(Mathf.DeltaAngle(facing, sol.Aim)) <= 0.5f;
                // Spacing groups 0.35 s apart keeps their volleys from landing together; with no
                // boss this check is skipped.
                __result = arrived && (boss == null || !boss.OtherGroupFiredWithin(g, Tuning.BotGroupVolleyGap));
            }
            catch (Exception e) { Util.WarnOnce("bot group fire", e); }
        }

        // A lever still worth pulling keeps the out-of-range timer clear; otherwise a
        // bot leaves a lever after 1.5 s out of range and a trap after 2.5 s.
        [HarmonyPatch(typeof(BotTrap), "ShouldExitTrap")]
        [HarmonyPostfix]
        private static void BotShouldExit(BotTrap __instance, ref bool __result)
        {
            try
            {
                Station st = StationOf(__instance);
                // Only ever turns a stay into a leave, never the reverse; the horn keeps the
                // game's rule.
                if (__result || st == null) return;
                if (st.StationKind == Station.Kind.Horn) return;
                if (st.StationKind == Station.Kind.Lever)
                {
                    Player hero = Util.Hero();
                    if (hero != null && LeverWorthPulling(st, hero, 90f))
                        s_outOfRange(__instance) = 0f;
                }
                float cap = st.StationKind == Station.Kind.Lever ? 1.5f : 2.5f;
                if (s_outOfRange(__instance) > cap) __result = true;
            }
            catch (Exception e) { Util.WarnOnce("bot should exit", e); }
        }

        // ---------------------------------------------------------------
        // Station and group behaviour
        // ---------------------------------------------------------------

        // The horn is for human players only. A group member can be used while the group
        // is live and the station unlocked; while another member leads, only a human may
        // take over from a bot leader.
        [HarmonyPatch(typeof(PropTrap), "GetCanAction", new Type[] { typeof(PlayerData), typeof(bool) })]
        [HarmonyPostfix]
        private static void StationCanAction(PropTrap __instance, PlayerData actioner, ref bool __result)
        {
            // Only narrows the game's answer; a null actioner is left alone.
            if (!__result || actioner == null) return;
            Station st;
            if (!s_stations.TryGetValue(__instance.GetInstanceID(), out st) || st == null) return;
            try
            {
                if (st.StationKind == Station.Kind.Horn)
                {
                    __result = !actioner.IsBot;
                    return;
                }
                TrapGroup g = st.Group;
                if (g == null) return;
                if (!g.Live || st.Locked)
                {
                    __result = false;
                    return;
                }
                PropTrap leader = g.Leader;
                if (leader != null && leader != __instance)
                {
                    PlayerData leaderData = leader.GetInhabitingPlayerData();
                    // A human may take over from a bot leader. A bot, or anyone when the leader is
                    // human or the leader's data is unknown, is refused.
                    if (actioner.IsBot || leaderData == null || !leaderData.IsBot)
                        __result = false;
                }
            }
            catch (Exception e) { Util.WarnOnce("station can action", e); }
        }

        [HarmonyPatch(typeof(PropTrap), "OnAction")]
        [HarmonyPostfix]
        private static void GroupEntered(PropTrap __instance, bool __result)
        {
            // Only a successful entry counts as joining the group.
            if (!__result) return;
            Station st;
            if (!s_stations.TryGetValue(__instance.GetInstanceID(), out st) || st == null || st.Group == null) return;
            try
            {
                st.Group.OnMemberEntered(st);
            }
            catch (Exception e) { Util.WarnOnce("group entered", e); }
        }

        // An empty follower mirrors its leader's state instead of running its own.
        [HarmonyPatch(typeof(PropTrap), "UpdateState")]
        [HarmonyPrefix]
        private static bool FollowerUpdateState(PropTrap __instance, int stateId, string stateName)
        {
            Station st;
            if (!s_stations.TryGetValue(__instance.GetInstanceID(), out st) || st == null || st.Group == null) return true;
            try
            {
                Station leader = st.Group.LeaderStation;
                // An occupied or leading station runs its own state; only empty followers mirror
                // the leader.
                if (leader == null || leader == st || __instance.GetInhabited()) return true;
                st.MirrorLeader(leader, stateId, stateName);
                // Returning false skips the game's own state update, because the mirrored state
                // replaces it.
                return false;
            }
            catch (Exception e)
            {
                Util.WarnOnce("follower state", e);
                // If mirroring fails, the game's own update runs, so the trap is never left
                // without a state.
                return true;
            }
        }

        [HarmonyPatch(typeof(PropTrap), "ReleasePlayer")]
        [HarmonyPostfix]
        private static void ClearStaleActioner(PropTrap __instance)
        {
            // Once a station is empty, its old actioner is cleared so it is not kept as the
            // actioner.
            if (__instance != null && s_stations.ContainsKey(__instance.GetInstanceID()) && !__instance.GetInhabited())
                s_trapActioner(__instance) = null;
        }

        // An empty follower's attacks are credited to the group's last leader.
        [HarmonyPatch(typeof(PropTrap), "GetAttackSpawnerPlayer")]
        [HarmonyPostfix]
        private static void FollowerSpawnerPlayer(PropTrap __instance, ref PlayerData __result)
        {
            Station st;
            if (!s_stations.TryGetValue(__instance.GetInstanceID(), out st) || st == null || st.Group == null) return;
            if (st.Group.Leader != __instance && !__instance.GetInhabited())
            {
                PlayerData last = st.Group.LastLeaderData;
                // The vanilla result is kept when the group has never had a leader.
                if (last != null) __result = last;
            }
        }

        [HarmonyPatch(typeof(PropTrap), "GetAllowEffectRotate")]
        [HarmonyPostfix]
        private static void FollowerEffectRotate(PropTrap __instance, int forEffectId, ref bool __result)
        {
            Station st;
            if (__result || !s_stations.TryGetValue(__instance.GetInstanceID(), out st) || st == null || st.Group == null) return;
            PropTrap leader = st.Group.Leader;
            if (leader != null && leader != __instance)
                __result = leader.GetAllowEffectRotate(forEffectId);
        }

        [HarmonyPatch(typeof(PropTrap), "GetActionCenterPoint")]
        [HarmonyPostfix]
        private static void LeverCentre(PropTrap __instance, ref Vector2 __result)
        {
            Station st;
            if (s_stations.TryGetValue(__instance.GetInstanceID(), out st) && st != null && st.StationKind == Station.Kind.Lever)
                __result = (Vector2)__instance.transform.position + new Vector2(0f, 18f);
        }

        // ---------------------------------------------------------------
        // Asterion himself
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "Stun")]
        [HarmonyPrefix]
        private static bool StunGuard(Player __instance)
        {
            Asterion a;
            // Asterion is stunned only when his component allows it; other players, and entries
            // that were destroyed, stun normally.
            return !s_asterion.TryGetValue(__instance.GetInstanceID(), out a) || a == null || a.AllowStun;
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPrefix]
        private static void KeepAsterionInRoom(Player __instance)
        {
            Asterion a;
            // Runs before every FixedUpdate, so the counter never builds up while he lives; after
            // death the game's drop-out rule applies again.
            if (s_asterion.TryGetValue(__instance.GetInstanceID(), out a) && a != null && a.Alive)
                s_outsideFrames(__instance) = 0;
        }

        [HarmonyPatch(typeof(Room), "SpawnInRoom", new Type[] { typeof(GameObject), typeof(Vector3) })]
        [HarmonyPostfix]
        private static void EnsureBossComponent(GameObject prefab, GameObject __result)
        {
            // Only spawns of the boss template are checked.
            if (prefab == null || __result == null || Templates.BossTemplate == null || prefab != Templates.BossTemplate) return;
            if (__result.GetComponent<LabyrinthBoss>() == null)
            {
                Util.Warn("the boss component was not copied with the template; adding it");
                __result.AddComponent<LabyrinthBoss>();
            }
        }
    }
}
