/*
 * Drives a scripted boss fight on top of the game's Boss class: it fills the base boss fields from
 * a per-type context, builds the arena, spawns the bodies and plays an intro. After that it
 * watches the life body's health to advance phases and to declare the boss killed. Awake
 * configures; Start builds the arena, and SpawnStation works only during that step; the first
 * OnEnterBossRoom spawns the bodies and starts IntroRunner. Update and the Damaged event feed
 * CheckPhase, the Died event or polling feed Win, and OnDestroy undoes the registrations. Almost
 * every call into overridable hooks is caught and logged, so a failing subclass does not stop the
 * game loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BossKit
{
    public abstract class KitBoss : Boss
    {
        /// <summary>
        /// Per-type context looked up by runtime type; while it is null or not Ready, Start returns
        /// early and the fight never sets up.
        /// </summary>
        BossContext m_ctx;
        Room m_room;
        /// <summary>
        /// The body whose health is the boss's life; stays null if SpawnBodies returned null or
        /// threw.
        /// </summary>
        KitBody m_life;
        BossBar m_bar;
        bool m_spawned;
        /// <summary>
        /// Separates a fight that never had a life body from one whose body later vanished, which
        /// Update treats as a kill.
        /// </summary>
        bool m_lifeWasSpawned;
        bool m_introDone;
        /// <summary>
        /// Set on leaving the room and cleared on re-entry; Fighting is false while it is set.
        /// </summary>
        bool m_frozen;
        bool m_killed;
        bool m_arenaFailed;
        /// <summary>
        /// True only for the duration of the BuildArena call in Start; SpawnStation throws
        /// otherwise.
        /// </summary>
        bool m_inBuildArena;
        bool m_noLife;
        bool m_enterDone;
        /// <summary>
        /// Grows by Time.deltaTime in Update until the intro is done; IntroRunner resets it to
        /// zero.
        /// </summary>
        float m_introClock;
        /// <summary>
        /// Starts at 1 and is only ever increased, by CheckPhase.
        /// </summary>
        int m_phase = 1;
        float[] m_thresholds;
        List<KitStation> m_stations = new List<KitStation>();
        List<GameObject> m_roots = new List<GameObject>();
        /// <summary>
        /// Player instance ids this boss has entered in KitBodies.KeptInRoom, so OnDestroy can drop
        /// them.
        /// </summary>
        List<int> m_kept = new List<int>();
        /// <summary>
        /// Extra seconds, beyond IntroMinimum, that IntroRunner waits for the game's hero enter
        /// sequence.
        /// </summary>
        const float EnterTimeout = 3f;

        // deterministic per-type arena (walls, stations, optional second body via SpawnBodies)
        protected abstract void BuildArena(Room room);
        // returns the life body; may return null to skip the life-counting wiring
        protected abstract KitBody SpawnBodies(Room room);

        // never presets damage/speed: the per-type context drives them
        public static void Configure(KitBoss b)
        {
            if (b == null) throw new ArgumentNullException("b");
            // Looks the context up by the runtime type, so a subclass resolves to its own
            // registration.
            BossContext ctx = Kit.ContextOf(b.GetType());
            if (ctx == null) throw new InvalidOperationException(b.GetType().Name + " is not a registered boss type");
            Configure(b, ctx);
        }
        /// <summary>
        /// Checks the template before anything is written, then sets the base Boss fields by name;
        /// values come from the context or from HydraConfig.
        /// </summary>
        internal static void Configure(KitBoss b, BossContext ctx)
        {
            if (ctx.ArenaTemplate == null)
                throw new InvalidOperationException(ctx.Info.TemplateName + " has no arena template");
            b.m_ctx = ctx;
            Util.Set(b, "m_displayName", ctx.Info.DisplayName);
            Util.Set(b, "m_bossUnleashedSceneName", "SceneMenuLose");
            Util.Set(b, "m_bossRoom", ctx.ArenaTemplate);
            Util.Set(b, "m_entryRoom", HydraConfig.EntryRoom);
            Util.Set(b, "m_bossPosition", ctx.BossPositionLocal);
            Util.Set(b, "m_entryRoomProps", HydraConfig.EntryRoomProps);
            Util.Set(b, "m_bossRoomProps", null);
            Util.Set(b, "m_playerEntryRoomOffset", HydraConfig.PlayerEntryRoomOffset);
            Util.Set(b, "m_heroWinPauseTime", HydraConfig.HeroWinPause);
            Util.Set(b, "m_heroWinRunAroundTime", HydraConfig.HeroWinRunAround);
            Util.Set(b, "m_roomDoorSealPrefab", HydraConfig.DoorSeal);
            Util.Set(b, "m_minPlayersRequired", 0);
            Util.Set(b, "m_heroWinEffect", HydraConfig.HeroWinEffect);
            Util.Set(b, "m_heroWinEffectDelay", HydraConfig.HeroWinEffectDelay);
            Util.Set(b, "m_bossWinEffect", HydraConfig.BossWinEffect);
            Util.Set(b, "m_bossWinEffectDelay", HydraConfig.BossWinEffectDelay);
            Util.Set(b, "m_musicBossOverride", null);
        }

        // health ratios at which the phase advances (default: 1 -> 2, 2 -> 3)
        protected virtual float[] PhaseThresholds { get { return new float[] { 2f / 3f, 1f / 3f }; } }
        // boss bar position in room-local units
        protected virtual Vector2 BarLocal { get { return new Vector2(0f, 98f); } }
        /// <summary>
        /// Least time on m_introClock before the fight may start, even when Intro ends sooner.
        /// </summary>
        protected virtual float IntroMinimum { get { return 0.35f; } }

        /// <summary>
        /// Computed once and cached, so PhaseThresholds is read once per instance. It drops values
        /// outside (0,1) and duplicates, then sorts descending; {0.5, 1.2, 0.25, 0.5, 0} becomes
        /// {0.5, 0.25}.
        /// </summary>
        internal float[] ThresholdsSorted()
        {
            if (m_thresholds != null) return m_thresholds;
            float[] raw = PhaseThresholds ?? new float[0];
            m_thresholds = raw.Where(x => x > 0f && x < 1f).Distinct().OrderByDescending(x => x).ToArray();
            return m_thresholds;
        }

        /// <summary>
        /// Smallest span among 1→first, each neighbour pair and last→0. For the default {2/3, 1/3}
        /// that is 1/3; for {0.9, 0.5} it is 0.1; an empty list gives 1.
        /// </summary>
        internal static float SmallestGap(float[] sortedDesc)
        {
            float a = 1f, prev = 1f;
            foreach (float x in sortedDesc) { a = Mathf.Min(a, prev - x); prev = x; }
            return Mathf.Min(a, prev);
        }

        // virtuals (replace or extend)
        protected virtual IEnumerator Intro() { yield return WaitGameTime(2f); }
        /// <summary>
        /// Default no-op hooks; every call site catches and logs their exceptions.
        /// </summary>
        protected virtual void OnFightStart() { }
        protected virtual void OnPhase(int phase) { }
        protected virtual void OnBossDying(DamageInfo info) { }
        protected virtual void OnHeroKilledKit(Player hero) { }
        protected virtual void OnFrozen(bool frozen) { }
        protected virtual void KitUpdate() { }
        protected virtual void KitLateUpdate() { }
        protected virtual void KitFixedUpdate() { }
        protected virtual void OnCleanup() { }

        // api
        public Room Arena { get { return m_room; } }
        public BossContext Ctx { get { return m_ctx; } }
        public KitBody LifeBody { get { return m_life; } }
        public Health LifeHealth { get { return m_life == null ? null : m_life.Health; } }
        public BossBar Bar { get { return m_bar; } }
        public int Phase { get { return m_phase; } }
        /// <summary>
        /// Update only keeps the bar lit while this holds.
        /// </summary>
        public bool Fighting { get { return m_introDone && !m_frozen && !m_won && !m_killed; } }
        public bool Frozen { get { return m_frozen; } }
        public bool Killed { get { return m_killed; } }
        public bool Won { get { return m_won; } }
        public bool ArenaFailed { get { return m_arenaFailed; } }
        public event Action<int> PhaseChanged;
        /// <summary>
        /// Read-only view over the live list, so later additions show through.
        /// </summary>
        public IList<KitStation> Stations { get { return m_stations.AsReadOnly(); } }

        // configures itself right after wake, before the game's entry chain
        void Awake()
        {
            try
            {
                BossContext ctx = Kit.ContextOf(GetType());
                m_ctx = ctx;
                // Without an arena template, configuration is skipped quietly here, whereas the
                // public Configure throws.
                if (ctx != null && ctx.ArenaTemplate != null) Configure(this, ctx);
            }
            catch (Exception e) { Kit.Log.WarnOnce("boss configure " + GetType().Name, e); }
        }

        void Start()
        {
            // Any early return leaves m_room null, so the per-frame methods do nothing but count
            // UnpausedTime.
            if (transform.parent == null || m_ctx == null || !m_ctx.Ready) return;
            m_room = transform.parent.GetComponent<Room>();
            if (m_room == null) { m_ctx.Log.Warn("The boss controller is not under a room"); return; }
            KitRoom.RegisterArena(m_room);
            m_ctx.ApplyBossDamage();
            // The flag is cleared in finally even when BuildArena throws; a failed build is only
            // recorded and logged, and the boss carries on.
            m_inBuildArena = true;
            try
            {
                BuildArena(m_room);
                m_ctx.Log.Info("Arena built (" + m_stations.Count + " stations)");
                KitSelfTest.Note("arena built");
            }
            catch (Exception e)
            {
                m_arenaFailed = true;
                m_ctx.Log.Error("Arena build failed: " + e);
                KitSelfTest.Note("arena build failed: " + e.Message);
            }
            finally { m_inBuildArena = false; }
            // Runs after the build so paths account for the stations just placed.
            KitRoom.MarkPathfinderDirty(m_room);
        }

        // seconds accumulated on every Update since the boss was created
        public float UnpausedTime { get; private set; }

        void Update()
        {
            UnpausedTime += Time.deltaTime;
            // UnpausedTime is counted before this return, so it grows even before spawning.
            if (m_room == null || !m_spawned) return;
            if (!m_introDone) m_introClock += Time.deltaTime;
            try
            {
                if (m_bar != null && Fighting && m_life != null && m_life.Alive) m_bar.KeepLit();
                if (!m_killed && m_lifeWasSpawned)
                {
                    // A destroyed Unity object compares equal to null, so this also catches a body
                    // destroyed outside its death path.
                    if (m_life == null)
                    {
                        // the life body was removed without going through the death wiring:
                        // counting it dead lets the run go on
                        m_ctx.Log.Error("The life body was removed without dying; the boss counts as killed "
                            + "so the run can go on");
                        this.Win();
                    }
                    else if (m_life.Health != null && !m_life.Health.IsAlive()) this.Win();
                    else CheckPhase();
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("boss update " + GetType().Name, e); }
            // Kept in its own try so a failure in the health check above does not skip the
            // subclass update.
            try { KitUpdate(); }
            catch (Exception e) { Kit.Log.WarnOnce("boss KitUpdate " + GetType().Name, e); }
        }

        void FixedUpdate()
        {
            if (m_room == null || !m_spawned) return;
            try { KitFixedUpdate(); }
            catch (Exception e) { Kit.Log.WarnOnce("boss KitFixedUpdate " + GetType().Name, e); }
        }

        void LateUpdate()
        {
            // Unlike Update and FixedUpdate, this does not wait for spawning.
            if (m_room == null) return;
            try { KitLateUpdate(); }
            catch (Exception e) { Kit.Log.WarnOnce("boss KitLateUpdate " + GetType().Name, e); }
        }

        void OnDestroy()
        {
            try
            {
                // Undoes the arena and station registrations made in Start and SpawnStation.
                if (m_room != null) KitRoom.UnregisterArena(m_room);
                foreach (KitStation s in m_stations) if (s != null) KitStations.Unregister(s);
                foreach (GameObject g in m_roots) if (g != null)
                    try
                    {
                        KitBody kb = g.GetComponent<KitBody>();
                        // Roots without a KitBody, or whose body is still alive, are despawned;
                        // dead bodies are skipped.
                        if (kb == null || kb.Alive) ExtentionsMethodsPool.Despawn(g);
                    }
                    catch (Exception e) { Kit.Log.WarnOnce("despawn root " + g.name, e); }
                m_roots.Clear();
                // drop the keep-in-room entries this boss still owns
                foreach (int id in m_kept)
                {
                    KitBoss owner;
                    // An entry is removed only if this boss still owns it or its owner is gone, so
                    // another boss's later claim on the same player survives.
                    if (KitBodies.KeptInRoom.TryGetValue(id, out owner)
                        && (owner == this || owner == null)) KitBodies.KeptInRoom.Remove(id);
                }
                m_kept.Clear();
            }
            catch (Exception e) { Kit.Log.WarnOnce("boss destroy", e); }
            try { OnCleanup(); }
            catch (Exception e) { Kit.Log.WarnOnce("boss OnCleanup " + GetType().Name, e); }
        }

        // OnEnterBossRoom can run several times: the first call spawns, later ones unfreeze
        public sealed override void OnEnterBossRoom()
        {
            // Returns before the base call when the hero or the room is missing, so a later call
            // can still do the first spawn.
            if (SystemLevel.GetHeroPlayerData() == null || SystemLevel.GetHeroObject() == null || m_room == null) return;
            base.OnEnterBossRoom();
            if (!m_spawned)
            {
                m_spawned = true;
                try { m_life = SpawnBodies(m_room); }
                catch (Exception e) { m_life = null; m_ctx.Log.Error("SpawnBodies failed: " + e); }
                if (m_life != null)
                {
                    m_life.IsLife = true;
                    m_lifeWasSpawned = true;
                    m_life.Damaged += OnLifeDamaged;
                    m_life.Died += OnLifeDied;
                    // Only logs when one hit could skip a phase; it changes nothing.
                    CheckLifeCap();
                    m_bar = BossBar.Spawn(this, m_life.Health, BarLocal);
                }
                else
                {
                    m_noLife = true;
                    m_ctx.Log.Error("No life body: the fight is forfeited after the intro so the run can go on");
                }
                // Started only once, on the first entry.
                StartCoroutine(IntroRunner());
            }
            else
            {
                // Later entries only unfreeze; nothing is spawned again.
                m_frozen = false;
                try { OnFrozen(false); }
                catch (Exception e) { Kit.Log.WarnOnce("boss OnFrozen", e); }
            }
        }

        // an exception here must not escape into the game's own room exit handling
        public sealed override void OnExitBossRoom()
        {
            // If the base call throws, m_frozen stays unchanged and OnFrozen is not called.
            try { base.OnExitBossRoom(); m_frozen = true; OnFrozen(true); }
            catch (Exception e) { Kit.Log.WarnOnce("boss exit room", e); }
        }

        // the hero died: the life body turns invincible and the stations are suspended
        public sealed override void OnHeroKilled(Player killed, DamageInfo damage)
        {
            // The base handler runs outside any try, so its exceptions reach the caller.
            base.OnHeroKilled(killed, damage);
            try { base.StopKillingBlowEffects(killed, damage); }
            catch (Exception e) { Kit.Log.WarnOnce("stop killing blow", e); }
            try
            {
                if (m_life != null && m_life.Alive) m_life.Health.StartInvincibility("WON");
                SetStationsSuspended(true);
                OnHeroKilledKit(killed);
            }
            catch (Exception e) { Kit.Log.WarnOnce("boss hero killed", e); }
            KitSelfTest.Note("hero killed");
        }

        // runs the game's own hero enter sequence and records when it has finished
        IEnumerator EnterSequenceTracked()
        {
            yield return StartCoroutine(CoroutineHeroEnterSequence());
            // IntroRunner waits on this flag, up to EnterTimeout.
            m_enterDone = true;
        }

        // waits the given seconds; time spent while SystemTime is paused does not count
        public static IEnumerator WaitGameTime(float seconds)
        {
            // Zero or negative seconds finish without yielding. A paused frame yields without
            // counting down, so 2 s at 60 fps takes about 120 unpaused frames.
            float left = seconds;
            while (left > 0f)
            {
                yield return null;
                if (!SystemTime.Paused) left -= Time.deltaTime;
            }
        }

        // reads the length of a WaitForSeconds so the intro can wait it out with WaitGameTime
        static readonly FieldInfo s_waitSeconds = typeof(WaitForSeconds).GetField("m_Seconds",
            BindingFlags.NonPublic | BindingFlags.Instance);
        static bool TryReadSeconds(WaitForSeconds w, out float seconds)
        {
            seconds = 0f;
            if (w == null || s_waitSeconds == null) return false;
            try { seconds = (float)s_waitSeconds.GetValue(w); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Starts the game's enter sequence alongside the intro and steps the intro. It then waits
        /// out IntroMinimum and, within EnterTimeout, the enter sequence, calls OnSpawnComplete,
        /// and either forfeits or shows the bar and starts the fight.
        /// </summary>
        IEnumerator IntroRunner()
        {
            m_introClock = 0f;
            m_enterDone = false;
            StartCoroutine(EnterSequenceTracked());
            // the intro is stepped by hand so its waits hold while SystemTime is paused
            var stack = new Stack<IEnumerator>();
            IEnumerator intro = null;
            try { intro = m_noLife ? null : Intro(); }
            catch (Exception e) { m_ctx.Log.Error("Intro failed: " + e); }
            // With no life body the intro is not run at all.
            if (intro != null) stack.Push(intro);
            while (stack.Count > 0)
            {
                if (SystemTime.Paused) { yield return null; continue; } // paused: the intro holds too
                object current;
                try
                {
                    IEnumerator top = stack.Peek();
                    // A finished enumerator is popped and its parent resumes on the next loop
                    // pass.
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    current = top.Current;
                }
                catch (Exception e)
                {
                    // Any exception abandons the whole intro stack, not just the failing level.
                    m_ctx.Log.Error("Intro failed, the fight starts now: " + e);
                    stack.Clear();
                    break;
                }

                IEnumerator sub = current as IEnumerator;
                // Nested enumerators are stepped at once, in the same frame, without a yield.
                if (sub != null) { stack.Push(sub); continue; }

                WaitForSeconds w = current as WaitForSeconds;
                float seconds;
                // Only WaitForSeconds is turned into pause-aware waiting; any other yield value
                // goes to Unity as is.
                if (w != null && TryReadSeconds(w, out seconds)) stack.Push(WaitGameTime(seconds));
                else yield return current;
            }
            // With the defaults the fight waits at least 0.35 s, and up to 3.35 s if the enter
            // sequence is still running.
            while (m_introClock < IntroMinimum || (!m_enterDone && m_introClock < IntroMinimum + EnterTimeout))
                yield return null;
            if (!m_enterDone)
                m_ctx.Log.Warn("The game's hero enter sequence did not finish within " + EnterTimeout + " s of unpaused time; "
                    + "the fight starts anyway");
            try { OnSpawnComplete(); }
            catch (Exception e) { m_ctx.Log.Error("OnSpawnComplete failed: " + e); }
            m_introDone = true;
            // m_introDone is set first, so Fighting can turn true for the boss that is about to
            // forfeit.
            if (m_noLife)
            {
                Win();
                yield break; // forfeit: no bar to show, no life damage wiring, the run goes on
            }
            // If the boss was won or killed during the intro, no bar is shown and OnFightStart is
            // not called.
            if (!m_won && !m_killed)
            {
                try
                {
                    if (m_bar != null && m_bar.Gui != null) m_bar.Gui.Show(false);
                    // else the life body's own health bar
                    else if (m_life != null && m_life.Player != null && m_life.Player.GetGUIHealthBar() != null)
                        m_life.Player.GetGUIHealthBar().Show(false);
                }
                catch (Exception e) { Kit.Log.WarnOnce("bar show", e); }
                try { OnFightStart(); }
                catch (Exception e) { m_ctx.Log.Error("OnFightStart failed: " + e); }
            }
            KitSelfTest.Note("fight started");
        }

        void OnLifeDamaged(DamageInfo info) { CheckPhase(); }

        /// <summary>
        /// The event path passes the damage info, whereas the polling path in Update calls Win with
        /// null.
        /// </summary>
        void OnLifeDied(DamageInfo info) { Win(info); }

        void CheckPhase()
        {
            if (m_killed || m_life == null || m_life.Health == null || !m_life.Health.IsAlive()) return;
            float ratio = m_life.Health.GetHealthRatio();
            float[] th = ThresholdsSorted();
            // Target phase is 1 plus the number of thresholds at or above the ratio. With the
            // defaults, a ratio of 0.3 gives 3, so from phase 1 the loop runs twice and OnPhase
            // sees 2 and then 3.
            int target = 1;
            foreach (float t in th) if (ratio <= t) target++;
            while (m_phase < target && !m_killed)
            {
                m_phase++;
                // the phase's stations retire or wake before OnPhase runs
                foreach (KitStation s in m_stations) if (s != null) try
                {
                    // Because phases rise one at a time, each station's exact WakePhase is
                    // reached. A follower wakes only once its seat is awake.
                    if (s.Spec.RetirePhase > 0 && s.Spec.RetirePhase <= m_phase) s.Retire();
                    else if (s.Dormant && !s.Spec.WakeByBoss && s.Spec.WakePhase == m_phase
                             && (!s.IsFollower || s.Group == null || !s.Group.Seat.Dormant)) s.SetDormant(false);
                }
                catch (Exception e) { Kit.Log.WarnOnce("phase stations", e); }
                KitRoom.MarkPathfinderDirty(m_room);
                KitSelfTest.Note("phase " + m_phase);
                try { OnPhase(m_phase); }
                catch (Exception e) { m_ctx.Log.Error("OnPhase(" + m_phase + ") failed: " + e); }
                // Copied to a local before the null check and call.
                var ev = PhaseChanged;
                if (ev != null) { try { ev(m_phase); } catch (Exception e) { Kit.Log.WarnOnce("PhaseChanged", e); } }
            }
        }

        // one hit must not be able to skip a phase
        void CheckLifeCap()
        {
            try
            {
                float[] th = ThresholdsSorted();
                if (th.Length == 0 || m_life.Spec == null) return;
                float gap = SmallestGap(th) * m_life.Spec.HealthMax;
                if (m_life.Spec.MaxDamagePerHit <= 0f || m_life.Spec.MaxDamagePerHit >= gap)
                    m_ctx.Log.Error("The life body's MaxDamagePerHit (" + m_life.Spec.MaxDamagePerHit
                        + ") is not below the smallest phase gap (" + gap + "): one hit can skip a phase");
            }
            catch (Exception e) { Kit.Log.WarnOnce("life cap check", e); }
        }

        // stations shut down and the level is told once that the boss is killed
        public void Win(DamageInfo info = null)
        {
            // m_killed is set before the hooks run, so a re-entrant call returns at once.
            if (m_killed) return;
            m_killed = true;
            try
            {
                foreach (KitStation s in m_stations) if (s != null) s.ShutDown();
                OnBossDying(info);
            }
            catch (Exception e) { Kit.Log.WarnOnce("boss dying " + GetType().Name, e); }
            finally { Singleton<SystemLevel>.Get.OnBossKilled(); }
            KitSelfTest.Note("boss killed");
        }

        // only valid inside BuildArena
        public KitStation SpawnStation(GameObject template, Vector2 roomLocal, StationSpec spec)
        {
            if (!m_inBuildArena) throw new InvalidOperationException("SpawnStation is only valid inside BuildArena (bot caches)");
            if (template == null) throw new ArgumentNullException("template");
            // Positions are room-local; World converts them using the room.
            GameObject go = m_room.SpawnInRoom(template, World(roomLocal));
            if (go == null) throw new InvalidOperationException("spawning station " + template.name + " failed");
            KitRoom.MatchHidden(m_room, go);
            KitStation st = go.AddComponent<KitStation>();
            // A null spec becomes a default StationSpec.
            st.Init(this, spec ?? new StationSpec());
            m_stations.Add(st);
            // a station for a later phase starts dormant
            if (st.Spec.WakePhase > 1) st.SetDormant(true);
            return st;
        }

        // ---- station groups: members following the seat ----

        public StationGroup CreateGroup(KitStation seat, IList<KitStation> followers,
                                        GroupMode mode)
        {
            return new StationGroup(this, seat, followers, mode);
        }

        // ---- station control ----

        public void SetStationsSuspended(bool suspended)
        {
            // Suspending always goes through; only resuming is refused once m_won is set.
            if (!suspended && m_won)
            {
                // the hero is dead: the stations stay suspended
                Kit.Log.Info("stations stay suspended: the hero is dead (end of a beat after the hero died)");
                return;
            }
            foreach (KitStation s in m_stations) if (s != null) s.SetArenaSuspended(suspended);
        }
        public void WakeStations(int phase)
        {
            // seats first, then followers
            for (int pass = 0; pass < 2; pass++)
            {
                bool wantFollower = pass == 1;
                foreach (KitStation s in m_stations)
                {
                    if (s == null || s.IsFollower != wantFollower) continue;
                    try
                    {
                    // Unlike CheckPhase, this wakes any WakePhase up to the given phase and skips
                    // retired stations, so it can catch up on earlier phases.
                    if (s.Dormant && !s.Retired && s.Spec.WakePhase <= phase
                        && (!s.IsFollower || s.Group == null || !s.Group.Seat.Dormant)) s.SetDormant(false);
                }
                catch (Exception e) { Kit.Log.WarnOnce("wake stations", e); }
                }
            }
            KitRoom.MarkPathfinderDirty(m_room);
        }

        // records that this boss keeps the player in its room, or releases it
        public void KeepInRoom(Player player, bool keep = true)
        {
            if (player == null) return;
            int id = player.GetInstanceID();
            if (keep)
            {
                // Overwrites any other boss's claim on the same player.
                KitBodies.KeptInRoom[id] = this;
                if (!m_kept.Contains(id)) m_kept.Add(id);
            }
            else
            {
                KitBoss owner;
                if (KitBodies.KeptInRoom.TryGetValue(id, out owner)
                    && (owner == this || owner == null)) KitBodies.KeptInRoom.Remove(id);
                m_kept.Remove(id);
            }
        }

        // kit-spawned non-station objects, despawned when the boss is destroyed
        public void TrackRoot(GameObject go)
        {
            // Null objects and duplicates are ignored.
            if (go != null && !m_roots.Contains(go)) m_roots.Add(go);
        }

        // attack prompt ceiling in world space: just under the boss bar / upper camera area
        public float PromptCeilingWorld
        {
            get
            {
                // With a bar, the ceiling is 6 units below its bottom. Otherwise it is room y plus
                // the camera bound's yMax minus 8; y 0 with yMax 100 gives 92.
                if (m_bar != null) return m_bar.BottomWorld - 6.0f;
                float room = m_room != null ? m_room.transform.position.y : transform.position.y;
                float roomMax = m_room != null ? m_room.m_cameraBounds.yMax : KitArena.CameraBounds.yMax;
                return room + roomMax - 8f;
            }
        }

        public Vector2 RoomLocal(Vector3 world)
        {
            // With no room, positions are measured from the boss's own transform.
            return m_room == null ? (Vector2)(world - transform.position) : KitRoom.Local(m_room, world);
        }
        public Vector3 World(Vector2 roomLocal)
        {
            if (m_room != null) return KitRoom.World(m_room, roomLocal);
            Vector3 c = transform.position;
            // The fallback always puts z at 0.
            return new Vector3(c.x + roomLocal.x, c.y + roomLocal.y, 0f);
        }

        // bots target the life body while it is alive
        public override bool GetAttackable() { return m_inRoom && m_life != null && m_life.Alive && !m_killed; }
        /// <summary>
        /// The boss is never reported vulnerable; both target queries return the same point.
        /// </summary>
        public override bool GetVulnerable() { return false; }
        public override Vector2 GetVulnerableTargetPosition() { return BotTarget(); }
        public override Vector2 GetNonVulnerableTargetPosition() { return BotTarget(); }
        protected virtual Vector2 BotTarget()
        {
            // Falls back to the boss's own position once the life body is dead or missing.
            return m_life != null && m_life.Alive ? (Vector2)m_life.transform.position : (Vector2)transform.position;
        }
        public override bool GetWaitUntilFullyInRoom() { return true; }
    }
}
