/*
 * Builds a labyrinth inside the parent room when the controller starts, then runs the Asterion
 * fight in that room. Start loads and builds the maze and spawns one station per station spec,
 * grouped into trap groups. The first room entry spawns the boss body, its boss bar and a horn
 * station, then plays the intro. Each phase change runs ShiftGroups, which retires groups of other
 * phases and wakes the new phase's groups on a schedule of unpaused seconds. A generation counter
 * makes older shift coroutines stop, and the settling flag is cleared either by the current
 * coroutine or by the LateUpdate ceiling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace LabyrinthBoss
{
    /// <summary>The boss controller on the boss room: builds the labyrinth, spawns the
    /// stations and runs the fight.</summary>
    public class LabyrinthBoss : Boss
    {
        /// <summary>
        /// Set in Start once a parent room is found; OnDestroy clears it only while it still points
        /// at this instance.
        /// </summary>
        internal static LabyrinthBoss Current;

        readonly List<Station> m_stations = new List<Station>();
        readonly List<TrapGroup> m_groups = new List<TrapGroup>();
        Room m_room;
        Maze m_maze;
        Maze.Built m_built;
        Station m_horn;
        Asterion m_asterion;
        GUIHealthBar m_bossBar;
        int m_phase = 1;
        bool m_spawned, m_killed, m_heroDead;
        int m_phaseGen;                            // each phase bump kills the previous sequence
        /// <summary>
        /// True from OnPhase until EndPhaseSettling; m_settleTime counts the unpaused seconds of
        /// that span in LateUpdate.
        /// </summary>
        bool m_phaseSettling;
        float m_settleTime;
        /// <summary>
        /// Recorded together with m_botPressGroup by NoteBotPress; while that group is null the
        /// time is never consulted.
        /// </summary>
        float m_botPressTime = -100f;
        TrapGroup m_botPressGroup;
        internal List<TrapGroup> Groups { get { return m_groups; } }
        internal Room Arena { get { return m_room; } }
        internal Maze MazeData { get { return m_maze; } }
        internal Asterion Body { get { return m_asterion; } }
        internal bool Killed { get { return m_killed; } }

        /// <summary>Behaviour fields applied to a boss controller.</summary>
        internal static void Configure(LabyrinthBoss b)
        {
            Util.Set(b, "m_displayName", "- Challenge ASTERION -");
            Util.Set(b, "m_bossUnleashedSceneName", "SceneMenuLose");
            Util.Set(b, "m_bossRoom", Templates.ArenaTemplate);
            Util.Set(b, "m_entryRoom", Templates.EntryRoom);
            Util.Set(b, "m_bossPosition", Templates.BossPositionLocal);
            Util.Set(b, "m_entryRoomProps", Templates.EntryRoomProps);
            Util.Set(b, "m_bossRoomProps", Templates.BossRoomProps);
            Util.Set(b, "m_playerEntryRoomOffset", Templates.PlayerEntryRoomOffset);
            Util.Set(b, "m_heroWinPauseTime", Templates.HeroWinPause);
            Util.Set(b, "m_heroWinRunAroundTime", Templates.HeroWinRunAround);
            Util.Set(b, "m_roomDoorSealPrefab", Templates.DoorSeal);
            Util.Set(b, "m_minPlayersRequired", 0);
            Util.Set(b, "m_heroWinEffect", Templates.HeroWinEffect);
            Util.Set(b, "m_heroWinEffectDelay", Templates.HeroWinEffectDelay);
            Util.Set(b, "m_bossWinEffect", Templates.BossWinEffect);
            Util.Set(b, "m_bossWinEffectDelay", Templates.BossWinEffectDelay);
            Util.Set(b, "m_musicBossOverride", null);
        }

        void Awake()
        {
            if (Templates.Ready) Configure(this);
        }

        /// <summary>
        /// Returns without building when there is no parent or the templates are not ready, and
        /// warns when the parent is not a Room. Any exception during the build is logged, and the
        /// maze, gates and stations stay as far as they got.
        /// </summary>
        void Start()
        {
            if (transform.parent == null || !Templates.Ready) return;
            m_room = transform.parent.GetComponent<Room>();
            if (m_room == null) { Util.Warn("Asterion's boss controller is not under a room"); return; }
            Current = this;
            Templates.ApplyBossDamage();
            try
            {
                m_maze = Maze.Load();
                m_built = m_maze.Build(m_room);
                Patches.ArenaRoom = m_room;
                // Flagged after Build has put the walls and gates into the room, so the pathfinder
                // sees the new layout.
                Patches.MarkPathfinderDirty();
                SpawnStations();
                Util.Info("Labyrinth built: " + m_built.Walls.Count + " wall colliders, " +
                          m_built.Gates.Count + " gates, " + m_stations.Count + " stations");
                SelfTest.Note("labyrinth built");
            }
            catch (Exception e) { Plugin.Log.LogError("Labyrinth build failed: " + e); }
        }

        /// <summary>
        /// Runs in three passes: live groups from group specs, then stations (each adding itself to
        /// its group), then a sort of every group's members into wake order.
        /// </summary>
        void SpawnStations()
        {
            // Group specs → live groups; a station without a usable group or template
            // is marked by a collidable stand-in.
            Dictionary<string, TrapGroup> groups = new Dictionary<string, TrapGroup>();
            foreach (GroupSpec spec in m_maze.Groups)
            {
                string kind;
                if (!Templates.GroupKinds.TryGetValue(spec.Id, out kind) ||
                    !Templates.Stations.ContainsKey(Templates.GroupTemplateKey(spec.Id)))
                {
                    Util.Warn("trap group " + spec.Id + " (" + spec.Name + ") has no template; its cells stay plain wall");
                    continue;
                }
                TrapGroup g = new TrapGroup(spec, kind);
                groups[spec.Id] = g;
                m_groups.Add(g);
            }
            foreach (StationSpec s in m_maze.Stations)
            {
                // Lever type strings carry their number after the five-letter prefix, e.g.
                // "Lever3" gives 3 through the Substring(5) parse below; a suffix that is not an
                // integer makes int.Parse throw, and Start's catch logs that.
                bool lever = s.Type.StartsWith("Lever", StringComparison.Ordinal);
                TrapGroup g = null;
                if (!lever && (s.Group == null || !groups.TryGetValue(s.Group, out g)))
                {
                    SpawnStandIn(s, true);
                    continue;
                }
                string key = lever ? "Lever" : Templates.GroupTemplateKey(g.Id);
                // Created hidden; it is switched on whenever the real station is missing, fails to
                // spawn, waits for a later phase, or has been retired.
                GameObject standIn = SpawnStandIn(s, false);
                GameObject prefab;
                if (!Templates.Stations.TryGetValue(key, out prefab))
                {
                    Util.Warn("no station template " + key);
                    standIn.SetActive(true);
                    continue;
                }
                // The offset of 4 places the station across the middle of the 8-unit cell; traps
                // also sit 1 unit above the cell minimum, levers on it.
                Vector3 pos = m_maze.World(m_room, m_maze.CellMin(s.Cx, s.Cy) + new Vector2(4f, lever ? 0f : 1f));
                GameObject go = m_room.SpawnInRoom(prefab, pos);
                if (go == null) { standIn.SetActive(true); continue; }

                // A solid cover over the station's cell.
                GameObject colGo = new GameObject("LabyStationBlocker") { layer = 9 };
                colGo.transform.SetParent(go.transform, false);
                colGo.transform.position = m_maze.World(m_room, m_maze.CellCenter(s.Cx, s.Cy));
                BoxCollider col = colGo.AddComponent<BoxCollider>();
                col.size = new Vector3(8f, 8f, 50f);

                // A station with wall directly above it lifts its sprite onto that wall.
                bool overWall = m_maze.IsWallVisual(s.Cx, s.Cy - 1);
                exSprite sp = go.GetComponent<exSprite>();
                if (sp != null && overWall) sp.offset += new Vector2(0f, 10f);
                DepthHandler dh = go.GetComponent<DepthHandler>();
                if (dh != null)
                {
                    float fin = overWall ? -10f : -2f;
                    dh.m_heightOffset = fin;
                    Util.Set(dh, "m_finalHeightOffset", fin);
                }
                // In a room on layer 12 every sprite of the station, inactive children included,
                // is disabled.
                if (m_room.gameObject.layer == 12)
                    foreach (exSprite item in go.GetComponentsInChildren<exSprite>(true)) item.enabled = false;

                Station station = go.AddComponent<Station>();
                station.Cx = s.Cx;
                station.Cy = s.Cy;
                station.StandIn = standIn;
                station.Init(this, lever ? Station.Kind.Lever : Station.Kind.Trap,
                             s.Phase,
                             lever ? int.Parse(s.Type.Substring(5)) : -1,
                             s.Aim, g);
                station.SetBlocker(col);
                m_stations.Add(station);
                if (g != null)
                {
                    g.Members.Add(station);
                    if (g.Phase > 1) { station.SetLocked(true); go.SetActive(false); standIn.SetActive(true); }
                }
            }
            foreach (TrapGroup g in m_groups)
            {
                // Orders by Cy descending, then Cx ascending: (2,5), (1,5), (0,3) becomes (1,5),
                // (2,5), (0,3). ShiftGroups wakes members and PuffAlong puffs them in this order.
                g.Members.Sort(delegate(Station a, Station b)
                {
                    return a.Cy != b.Cy ? b.Cy.CompareTo(a.Cy) : a.Cx.CompareTo(b.Cx);
                });
                // Only phase-1 groups that received at least one station begin live.
                g.Live = g.Phase == 1 && g.Members.Count > 0;
                Util.Info("Trap group " + g.Id + " (" + g.Name + "): phase " + g.Phase + ", " +
                          g.Members.Count + " x " + g.Kind);
            }
        }

        /// <summary>A solid marker for a station cell; it also adds the cell as a prop rect
        /// of the room.</summary>
        GameObject SpawnStandIn(StationSpec s, bool on)
        {
            Vector3 min = m_maze.World(m_room, m_maze.CellMin(s.Cx, s.Cy));
            m_room.AddPropRect(new Rect(min.x, min.y, 8f, 8f));
            GameObject go = new GameObject("LabyStationStandIn") { layer = 9 };
            go.transform.SetParent(m_room.transform, false);
            go.transform.position = m_maze.World(m_room, m_maze.CellCenter(s.Cx, s.Cy));
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(8f, 8f, 50f);
            go.SetActive(on);
            return go;
        }

        internal void NoteBotPress(TrapGroup g) { m_botPressGroup = g; m_botPressTime = Time.time; }

        /// <summary>True if any other group fired within the given seconds.</summary>
        internal bool OtherGroupFiredWithin(TrapGroup g, float seconds)
        {
            float now = Time.time;
            if (m_botPressGroup != null && m_botPressGroup != g && now - m_botPressTime < seconds) return true;
            for (int i = 0; i < m_groups.Count; i++)
                if (m_groups[i] != g && now - m_groups[i].LastVolley < seconds) return true;
            return false;
        }

        /// <summary>
        /// Returns null before the maze is built or for an index outside the built gate list.
        /// </summary>
        internal Gate GateAt(int index)
        {
            if (m_built == null || index < 0 || index >= m_built.Gates.Count) return null;
            return m_built.Gates[index];
        }

        /// <summary>
        /// Does nothing without a hero or a room. The first valid entry spawns the body and starts
        /// the intro; every later entry only unfreezes the body that OnExitBossRoom froze.
        /// </summary>
        public override void OnEnterBossRoom()
        {
            if (SystemLevel.GetHeroPlayerData() == null || SystemLevel.GetHeroObject() == null || m_room == null)
            {
                return;
            }
            base.OnEnterBossRoom();

            if (!m_spawned)
            {
                m_spawned = true;
                SpawnAsterion();
                StartCoroutine(Intro());
            }
            else if (m_asterion != null)
            {
                m_asterion.SetFrozen(false);
            }
        }

        public override void OnExitBossRoom()
        {
            base.OnExitBossRoom();
            if (m_asterion != null) m_asterion.SetFrozen(true);
        }

        /// <summary>
        /// Setting m_heroDead makes FightOver true, which stops any running ShiftGroups and ends
        /// phase settling; all stations, the horn included, are suspended.
        /// </summary>
        public override void OnHeroKilled(Player killed, DamageInfo damage)
        {
            base.OnHeroKilled(killed, damage);
            StopKillingBlowEffects(killed, damage);
            m_heroDead = true;
            SetStationsEnabled(false);
            if (m_asterion != null) m_asterion.OnHeroKilled();
            SelfTest.Note("hero killed");
        }

        /// <summary>
        /// Attackable only while the hero is in the room and the body exists and is alive.
        /// </summary>
        public override bool GetAttackable()
        {
            return m_inRoom && m_asterion != null && m_asterion.Alive;
        }

        public override bool GetVulnerable()
        {
            return m_asterion != null && m_asterion.Vulnerable;
        }

        /// <summary>
        /// Without a body the controller's own position is used; the non-vulnerable target is
        /// always the same point.
        /// </summary>
        public override Vector2 GetVulnerableTargetPosition()
        {
            return m_asterion != null ? (Vector2)m_asterion.transform.position
                                      : (Vector2)transform.position;
        }

        public override Vector2 GetNonVulnerableTargetPosition()
        {
            return GetVulnerableTargetPosition();
        }

        public override bool GetWaitUntilFullyInRoom() { return true; }

        /// <summary>
        /// Order matters: the body is placed at the maze's Asterion start cell, set up before
        /// InitAsAI and finished with AfterInit; the horn comes last because it spawns at the
        /// body's position.
        /// </summary>
        void SpawnAsterion()
        {
            Vector3 pos = m_maze.World(m_room, m_maze.AsterionStart);
            GameObject go = ExtentionsMethodsPool.Spawn(Templates.BodyTemplate, pos, Quaternion.identity);
            go.name = "Asterion";
            go.AddComponent<AsterionBrain>();
            m_asterion = go.AddComponent<Asterion>();
            m_asterion.Setup(this, m_maze, m_room);
            Player player = go.GetComponent<Player>();
            player.InitAsAI(null);
            m_asterion.AfterInit();
            m_bossBar = SpawnBossBar(go.GetComponent<Health>());
            m_asterion.SetBossBar(m_bossBar);
            SpawnHorn();
        }

        /// <summary>
        /// Returns null when there is no template or health, or when building the bar throws; the
        /// bar sits at the room position plus Tuning.BossBarLocal, with Tuning.BossBarZ as an
        /// absolute z.
        /// </summary>
        GUIHealthBar SpawnBossBar(Health health)
        {
            if (Templates.BossBarTemplate == null || health == null) return null;
            try
            {
                GameObject go = (GameObject)UnityEngine.Object.Instantiate(Templates.BossBarTemplate);
                go.name = "AsterionBossBar";
                go.transform.SetParent(transform, false);
                Vector3 roomPos = m_room.transform.position;
                go.transform.position = new Vector3(roomPos.x + Tuning.BossBarLocal.x,
                                                    roomPos.y + Tuning.BossBarLocal.y, Tuning.BossBarZ);
                GUIHealthBar bar = go.GetComponent<GUIHealthBar>();
                bar.SetHealthComponent(health);
                return bar;
            }
            catch (Exception e) { Util.WarnOnce("boss bar", e); return null; }
        }

        /// <summary>
        /// Skipped when there is no "Horn" template or the room refuses the spawn. The horn is a
        /// phase-1 station without a group, listed in m_stations so SetStationsEnabled suspends it
        /// with the rest.
        /// </summary>
        void SpawnHorn()
        {
            GameObject prefab;
            if (!Templates.Stations.TryGetValue("Horn", out prefab)) return;
            GameObject go = m_room.SpawnInRoom(prefab, m_asterion.transform.position);
            if (go == null) return;
            // The prefab's body is hidden.
            Transform plate = go.transform.Find("Body");
            if (plate != null) plate.gameObject.SetActive(false);
            DepthHandler dh = go.GetComponent<DepthHandler>();
            if (dh != null) { dh.m_heightOffset = -3f; Util.Set(dh, "m_finalHeightOffset", -3f); }
            m_horn = go.AddComponent<Station>();
            m_horn.Init(this, Station.Kind.Horn, 1, -1, 0f, null);
            m_stations.Add(m_horn);
        }

        internal Station Horn { get { return m_horn; } }

        /// <summary>The world height below the boss bar, or below the top of the room's
        /// camera bounds when there is no bar.</summary>
        internal float PromptCeiling
        {
            // With a room at y = 0, no bar and camera bounds yMax = 100, the ceiling is 92; with a
            // bar it is the bar's local y minus its half-height minus 6.
            get
            {
                float roomY = m_room != null ? m_room.transform.position.y : transform.position.y;
                if (m_bossBar != null) return roomY + Tuning.BossBarLocal.y - Tuning.BossBarHalfHeight - 6f;
                return roomY + (m_room != null ? m_room.m_cameraBounds.yMax : 107f) - 8f;
            }
        }

        /// <summary>
        /// The hero entry sequence starts at once, the roar comes at 0.6 s, and spawn completion
        /// and the fight start follow at 2.3 s, the fight only when the fight was not already won.
        /// </summary>
        IEnumerator Intro()
        {
            StartCoroutine(CoroutineHeroEnterSequence());
            yield return new WaitForSeconds(0.6f);
            if (m_asterion != null) m_asterion.PlayIntroRoar();
            yield return new WaitForSeconds(1.7f);
            OnSpawnComplete();
            if (m_asterion != null && !m_won) m_asterion.StartFight();
            SelfTest.Note("fight started");
        }

        /// <summary>
        /// Bumping m_phaseGen makes any earlier ShiftGroups coroutine quit at its next check. If
        /// starting the new one throws, settling ends at once so the body's phase floor is still
        /// released. All gates are forced open on every phase change.
        /// </summary>
        internal void OnPhase(int phase)
        {
            m_phase = phase;
            int gen = ++m_phaseGen;
            m_phaseSettling = true;
            m_settleTime = 0f;
            try { StartCoroutine(ShiftGroups(phase, gen)); }
            catch (Exception e)
            {
                Util.WarnOnce("phase shift", e);
                EndPhaseSettling();
            }
            if (m_built != null)
                foreach (Gate g in m_built.Gates) g.ForceOpen();
            Patches.MarkPathfinderDirty();
            SelfTest.Note("phase " + phase);
        }

        internal int Phase { get { return m_phase; } }

        /// <summary>Held while a phase turnover is in flight.</summary>
        internal bool PhaseSettling { get { return m_phaseSettling && !FightOver; } }

        void EndPhaseSettling()
        {
            m_phaseSettling = false;
            if (m_asterion != null) m_asterion.ReleasePhaseFloor();
        }

        /// <summary>
        /// Returns zero while SystemTime is paused, so every wait built on it stops counting during
        /// a pause.
        /// </summary>
        static float Tick() { return SystemTime.Paused ? 0f : Time.deltaTime; }

        bool FightOver { get { return m_killed || m_won || m_heroDead; } }

        /// <summary>
        /// One clock t, in unpaused seconds from the start, drives four steps: retire other phases'
        /// groups at once, hide them at GroupRetireHide, wake incoming group i from GroupWakeStart
        /// + i × GroupWakeGroupGap with members GroupWakeMemberGap apart, and make them live at
        /// GroupLive. Because t only grows, a step whose time has already passed runs without
        /// waiting.
        /// </summary>
        IEnumerator ShiftGroups(int phase, int gen)
        {
            float t = 0f;
            List<TrapGroup> outgoing = new List<TrapGroup>();
            foreach (TrapGroup g in m_groups)
            {
                // Groups of the current phase are left alone; all others lose Live even when none
                // of their stations were showing, but only those with a visible station are hidden
                // and puffed later.
                if (g.Phase == phase) continue;
                bool was = false;
                foreach (Station s in g.Members)
                {
                    if (s == null || !s.gameObject.activeSelf) continue;
                    was = true;
                    s.SetLocked(true);
                    AnimStateMachine m = s.States;
                    string state = m != null ? m.GetStateName() : string.Empty;
                    // When States is null the state is empty, so SetState is only reached with a
                    // machine present.
                    if (state == "Activate" || state == "Active" || state == "Action")
                        m.SetState("Deactivate");
                }
                g.Live = false;
                g.Invalidate();
                if (was)
                {
                    outgoing.Add(g);
                    StartCoroutine(PuffAlong(g));    // dust along the group, one cell per beat
                }
            }
            while (t < Tuning.GroupRetireHide) { yield return null; t += Tick(); }
            // A stale coroutine stops here without ending settling, because the settling flag now
            // belongs to the newer phase.
            if (gen != m_phaseGen) yield break;      // a newer phase took over
            foreach (TrapGroup g in outgoing)
                foreach (Station s in g.Members)
                    if (s != null && s.gameObject.activeSelf)
                    {
                        s.gameObject.SetActive(false);
                        if (s.StandIn != null) s.StandIn.SetActive(true);
                    }
            Patches.MarkPathfinderDirty();

            List<TrapGroup> incoming = new List<TrapGroup>();
            foreach (TrapGroup g in m_groups) if (g.Phase == phase) incoming.Add(g);
            for (int i = 0; i < incoming.Count; i++)
            {
                float groupStart = Tuning.GroupWakeStart + i * Tuning.GroupWakeGroupGap;
                while (t < groupStart) { yield return null; t += Tick(); }
                TrapGroup g = incoming[i];
                for (int j = 0; j < g.Members.Count; j++)
                {
                    // Checked before every member; settling is only ended when this coroutine is
                    // still the current generation.
                    if (FightOver || gen != m_phaseGen)
                    {
                        if (gen == m_phaseGen) EndPhaseSettling();
                        yield break;
                    }
                    Station s = g.Members[j];
                    // A station that is already active is not woken again, yet it still takes up
                    // one member gap in the schedule.
                    if (s != null && !s.gameObject.activeSelf)
                    {
                        s.SetLocked(true);           // set before the first frame: nothing wakes early
                        if (s.StandIn != null) s.StandIn.SetActive(false);
                        s.gameObject.SetActive(true);
                        Util.SpawnFx(Templates.DespawnFx, (Vector2)s.transform.position, 0f);
                        StartCoroutine(WakeOnce(s));
                    }
                    float next = t + Tuning.GroupWakeMemberGap;
                    while (t < next) { yield return null; t += Tick(); }
                }
            }
            Patches.MarkPathfinderDirty();
            // GroupLive is measured from the coroutine's start, so if waking ran past it the
            // groups go live at once.
            while (t < Tuning.GroupLive) { yield return null; t += Tick(); }
            if (FightOver || gen != m_phaseGen)
            {
                if (gen == m_phaseGen) EndPhaseSettling();
                yield break;
            }
            foreach (TrapGroup g in incoming)
            {
                foreach (Station s in g.Members)
                    if (s != null && s.gameObject.activeSelf)
                    {
                        s.ClearExitGuard();
                        s.SetLocked(false);
                    }
                // A group goes live only when it has members; Invalidate follows each change to
                // Live here and when retiring.
                g.Live = g.Members.Count > 0;
                g.Invalidate();
            }
            EndPhaseSettling();
            SelfTest.Note("phase " + phase + " groups live: " + string.Join(", ", incoming.ConvertAll<string>(
                delegate(TrapGroup g) { return g.Id + " " + g.Kind; }).ToArray()));
        }

        /// <summary>
        /// Walks a copy of the member list, puffing each station still in the hierarchy with
        /// GroupRetirePuffGap unpaused seconds between puffs; it does not check the phase
        /// generation.
        /// </summary>
        IEnumerator PuffAlong(TrapGroup g)
        {
            List<Station> order = new List<Station>(g.Members);
            foreach (Station s in order)
            {
                while (SystemTime.Paused) yield return null;
                if (s != null && s.gameObject.activeInHierarchy)
                    Util.SpawnFx(Templates.DespawnFx, (Vector2)s.transform.position, 0f);
                for (float waited = 0f; waited < Tuning.GroupRetirePuffGap; waited += Tick()) yield return null;
            }
        }

        /// <summary>
        /// The loop keeps waiting while the station exists and is active, and either the game is
        /// paused or less than a second has passed without the station reaching "Inactive". It only
        /// wakes a station that ended in "Inactive" and whose trap is not inhabited.
        /// </summary>
        IEnumerator WakeOnce(Station s)
        {
            // Wait (up to a second of unpaused time) for the station to settle in its
            // "Inactive" state before waking it.
            for (float waited = 0f; s != null && s.gameObject.activeInHierarchy &&
                (SystemTime.Paused || waited < 1f &&
                 (s.States == null || s.States.GetStateName() != "Inactive")); waited += Tick())
                yield return null;
            if (s == null || !s.gameObject.activeInHierarchy || s.States == null ||
                s.States.GetStateName() != "Inactive" || s.Trap.GetInhabited()) yield break;
            try { s.States.SetState("Activate"); }
            catch (Exception e) { Util.WarnOnce("station wake", e); }
        }

        /// <summary>
        /// Runs only once. The finally block makes SystemLevel.OnBossKilled run even when
        /// suspending stations or opening gates throws.
        /// </summary>
        internal void OnAsterionKilled()
        {
            if (m_killed) return;
            m_killed = true;
            try
            {
                SetStationsEnabled(false);
                if (m_built != null)
                    foreach (Gate g in m_built.Gates) g.ForceOpen();
            }
            catch (Exception e) { Util.WarnOnce("boss killed cleanup", e); }
            finally { Singleton<SystemLevel>.Get.OnBossKilled(); }
            SelfTest.Note("asterion killed");
        }

        /// <summary>
        /// The horn is suspended while the body is vulnerable and resumes afterwards, until the
        /// boss is killed or the fight is won.
        /// </summary>
        internal void OnAsterionVulnerable(bool vulnerable)
        {
            if (m_horn != null && !m_killed && !m_won) m_horn.SetSuspended(vulnerable);
        }

        void SetStationsEnabled(bool enabled)
        {
            foreach (Station s in m_stations)
            {
                if (s != null) s.SetSuspended(!enabled);
            }
        }

        /// <summary>
        /// The horn is moved to the body in LateUpdate, after that frame's updates.
        /// </summary>
        void LateUpdate()
        {
            if (m_horn != null && m_asterion != null) m_horn.FollowAsterion(m_asterion);
            // The 3-second ceiling is a backstop for a phase turnover that never finishes.
            if (m_phaseSettling)
            {
                // Counts unpaused time only; settling also ends as soon as the fight is over, and
                // the warning is skipped in that case.
                m_settleTime += Tick();
                if (m_settleTime > Tuning.PhaseSettleMax || FightOver)
                {
                    if (!FightOver) Util.Warn("phase " + m_phase + " groups did not go live in time; lifting the health floor");
                    EndPhaseSettling();
                }
            }
        }

        /// <summary>
        /// Clears the shared references only if this instance still owns them, and despawns the
        /// body only while it is alive.
        /// </summary>
        void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
                Patches.ArenaRoom = null;
            }
            if (m_asterion != null && m_asterion.gameObject != null)
            {
                try
                {
                    if (m_asterion.Alive) ExtentionsMethodsPool.Despawn(m_asterion.gameObject);
                }
                catch (Exception e) { Util.WarnOnce("despawn asterion", e); }
            }
        }
    }
}
