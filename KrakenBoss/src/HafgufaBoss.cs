/*
 * Runs a ship-deck boss fight in which kraken arms and capstans hold a set of cleats, the deck's
 * value L answers to which of them are held, and the hero knocks pins out, three blows each, to
 * make the deck lurch. BuildArena and SpawnBodies both call InitLogic, so the shared Board, Deck
 * and KrakenHold exist before any cleat or head object needs them. Each frame KitUpdate refreshes
 * the hero, feeds that into Hold, steps Hold, then the Deck, then the head, then the per-cleat
 * blow and threat state, and then the stations. KitLateUpdate then pushes all visuals. Phase 2
 * starts a timed beat that releases every cleat and suspends the stations; when the beat ends, the
 * bow cleats and the later stations wake. The target-position overrides steer the bot hero between
 * the head's eye, green pins, an escape pin and the hero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    public sealed class HafgufaBoss : KitBoss
    {
        /// <summary>
        /// One entry per Layout.Cleats position, shared by reference with KrakenHold and with each
        /// Cleat, so index i means the same cleat here, in m_cleats and in Layout.
        /// </summary>
        internal readonly CleatState[] Board = new CleatState[Layout.Cleats.Length];
        internal readonly DeckList Deck = new DeckList();
        /// <summary>
        /// Built once by InitLogic; KitUpdate does nothing while it is still null.
        /// </summary>
        internal KrakenHold Hold;
        internal HeadController Head;
        /// <summary>
        /// Filled only by BuildArena; if the arena never built, every slot stays null, which
        /// SpawnBodies detects through slot 0.
        /// </summary>
        private readonly Cleat[] m_cleats = new Cleat[Layout.Cleats.Length];
        /// <summary>
        /// Indexed by ArmState.Id in OnArmChanged; an arm whose id falls outside 0..2 gets no
        /// visual.
        /// </summary>
        private readonly ArmVisual[] m_arms = new ArmVisual[3];
        /// <summary>
        /// PinOut finds a cleat's capstan by its position in this list, using the HolderId that
        /// Belay copies from cap.Index. The capstans are added in Layout order, and each one's
        /// constructor is given that same position.
        /// </summary>
        private readonly List<CapstanStation> m_capstans = new List<CapstanStation>();
        private readonly List<GunStation> m_guns = new List<GunStation>();
        private LashAttack m_lash;
        private GreenWater m_green;
        internal Overlays Overlays;
        private HelmStation m_helm;
        private HafgufaDrift m_drift;
        /// <summary>
        /// Sprites that HideColosseumArt disabled; KitLateUpdate disables them again every frame.
        /// </summary>
        private readonly List<exSprite> m_hiddenArt = new List<exSprite>();
        /// <summary>
        /// Shared by PinOut, HardOver and SomeoneNear; whatever fills it last overwrites it, so the
        /// contents hold only until the next fill.
        /// </summary>
        private readonly List<Player> m_scratch = new List<Player>();

        // the hero, room-local, refreshed every frame
        internal int HeroSide = 1;
        // the bow cleats are asleep until phase 2's beat is over
        internal bool BowAwake;
        /// <summary>
        /// Keeps its last value when no hero is found, so cleat distances use the last known
        /// position.
        /// </summary>
        internal Vector2 HeroLocal;
        private bool m_heroAlive;
        // the phase 2 beat: the cleats let go and the stations fall silent
        private bool m_beat;
        /// <summary>
        /// Counts down from Tuning.Phase2Beat, but only in KitUpdate while the beat is on and the
        /// fight has not ended.
        /// </summary>
        private float m_beatTimer;
        // the arena did not build: the head tests the rail on its own so the
        // fight stays winnable
        private bool m_fallback;
        /// <summary>
        /// Grows only while the fallback head is Down, and returns to zero when the head leaves
        /// Down or after each rail strike.
        /// </summary>
        private float m_fallbackTimer;
        /// <summary>
        /// Fight clock, reset in OnFightStart, and compared with CleatState.LastBlow so a bot's old
        /// blows expire.
        /// </summary>
        private float m_time;
        /// <summary>
        /// Set when the boss dies or the hero is killed; this class never clears it again.
        /// </summary>
        private bool m_ended;
        /// <summary>
        /// The instance id of the room whose hull was set, kept so OnCleanup can clear it even if
        /// the patch was inactive.
        /// </summary>
        private int m_roomId;

        /// <summary>
        /// Subtracted from the bot's vulnerable targets: a pin centre at world (100, 50) becomes
        /// (95, 60).
        /// </summary>
        private static readonly Vector2 WeakpointOffset = new Vector2(5f, -10f);

        protected override Vector2 BarLocal
        {
            get { return Layout.Bar; }
        }

        /// <summary>
        /// The same as PinsLive except that it is also off in fallback, so the deck never drifts
        /// anyone while the head tests the rail on its own.
        /// </summary>
        internal bool DriftOn
        {
            get
            {
                return Fighting && !m_beat && !m_ended && m_heroAlive && !m_fallback;
            }
        }

        /// <summary>
        /// Gates both pin blows and the escape pin; it is false during the phase 2 beat, after the
        /// end, or while the hero is dead.
        /// </summary>
        internal bool PinsLive
        {
            get { return Fighting && !m_beat && !m_ended && m_heroAlive; }
        }

        /// <summary>
        /// Damage is credited to the head body while it lives, and to the boss object after that.
        /// </summary>
        internal GameObject DamageOwner
        {
            get
            {
                if (LifeBody != null && LifeBody.Alive)
                {
                    return LifeBody.gameObject;
                }
                return gameObject;
            }
        }

        /// <summary>
        /// The Hold check makes a second call return at once, so BuildArena and SpawnBodies can
        /// both call this in either order without subscribing the events twice. Bow cleats start
        /// asleep and wait for EndPhase2Beat.
        /// </summary>
        private void InitLogic()
        {
            if (Hold != null)
            {
                return;
            }
            for (int i = 0; i < Board.Length; i++)
            {
                Board[i] = new CleatState
                {
                    Index = i,
                    Side = Layout.SideOf(i),
                    Awake = !Layout.IsBow(i),
                };
            }
            Hold = new KrakenHold(Board, Deck);
            Hold.Changed += OnArmChanged;
            Hold.HeaveStarted += OnHeaveStarted;
            Deck.RailUnder += OnRailUnder;
        }

        /// <summary>
        /// InitLogic must run first because the Cleat objects below read Board. The colosseum art
        /// is hidden before any new sprite is created under the room, because HideColosseumArt
        /// disables every exSprite it finds, and the sea and deck would otherwise be hidden with
        /// it.
        /// </summary>
        protected override void BuildArena(Room room)
        {
            InitLogic();
            HideColosseumArt(room);
            KitArt.Sheet sheet = Templates.EnvSheet;

            // The sea is given z 99 and plays its animation; the deck is given z 98 and does not
            // play.
            GameObject sea = Floor(room, EnvLayout.HafgufaSea, Layout.Sea, 99f, true).gameObject;
            sea.name = "HafgufaSea";
            GameObject deck = Floor(room, EnvLayout.HafgufaDeck, Layout.Deck, 98f, false).gameObject;
            deck.name = "HafgufaDeck";

            // the bot hero paths inside the deck hull for this room only
            m_roomId = room.GetInstanceID();
            // The id is stored before this check, so OnCleanup clears by the same id whether or
            // not the hull was set.
            if (KrakenPatches.Active)
            {
                KrakenPatches.SetHull(room, Layout.DeckHull);
            }
            else
            {
                Ctx.Log.Warn("Hafgufa's pathfinder patch is not active: the bot hero keeps the room's own outline");
            }

            // the side rails collide only
            KitRoom.AddWall(room, new Rect(88f, -67f, 6f, 89f), "HafgufaRailStarboard", 9, true);
            // The mirror of the starboard rail: a 6-unit-wide collider from x -94 to -88, the
            // starboard one running from 88 to 94, both from y -67 for 89 units.
            KitRoom.AddWall(room, new Rect(-94f, -67f, 6f, 89f), "HafgufaRailPort", 9, true);
            // the bow rails and the sea strip beyond them, one rotated piece each
            Transform mainWalls = room.m_wallContainer != null ? room.m_wallContainer.transform : room.transform;
            if (room.m_wallContainer == null)
            {
                Ctx.Log.Warn("The arena has no wall container; the bow rails join the pathfinder as boxes");
            }
            // s is -1 and then +1, mirroring the bow rail's layout points across x = 0, so the
            // port side is built first and the starboard side second.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector2 from = new Vector2(Layout.BowRailFrom.x * s, Layout.BowRailFrom.y);
                Vector2 to = new Vector2(Layout.BowRailTo.x * s, Layout.BowRailTo.y);
                // The rail box lies just outside the line from..to. The sea box starts one rail
                // width further out, is 30 wide, and sits on layer 4 where the rail uses layer 9.
                Vector2 outward = OutwardOf(from, to);
                string name = s > 0 ? "Starboard" : "Port";
                RotatedBox(mainWalls, room, "HafgufaBowRail" + name,
                    from, to, Layout.RailWidth, outward, 9);
                RotatedBox(mainWalls, room, "HafgufaBowSea" + name,
                    from + outward * Layout.RailWidth, to + outward * Layout.RailWidth,
                    30f, outward, 4);
            }
            Box(mainWalls, room, "HafgufaStem", Layout.StemCentre, Layout.StemSize, 9);
            Box(mainWalls, room, "HafgufaSeaStarboard", Layout.SeaStripStarboard.center,
                Layout.SeaStripStarboard.size, 4);
            Box(mainWalls, room, "HafgufaSeaPort", Layout.SeaStripPort.center, Layout.SeaStripPort.size, 4);
            // each mast stands on its own collider; the rigging is art
            KitRoom.AddWall(room, CentredRect(Layout.Foremast, Layout.MastCollider), "HafgufaForemastCell", 9, true);
            KitRoom.AddWall(room, CentredRect(Layout.Mainmast, Layout.MastCollider), "HafgufaMainmastCell", 9, true);
            Standing(room, EnvLayout.HafgufaForemast, Layout.Foremast, 0f);
            Standing(room, EnvLayout.HafgufaMainmast, Layout.Mainmast, 0f);

            // One Cleat per board entry; the Blow event of each one feeds OnBlow.
            for (int i = 0; i < Board.Length; i++)
            {
                Cleat cleat = new Cleat(this, room, Board[i], sheet);
                cleat.Blow += OnBlow;
                m_cleats[i] = cleat;
            }
            Overlays = new Overlays(this, room);

            KitStation helm = SpawnStation(Templates.Helm, Layout.Helm, new StationSpec
            {
                Kind = "Helm",
                HumanOnly = true,
                AimInitial = 0f,
                DrawnSeatLocal = Layout.HelmSeat,
            });
            // The helm starts in phase 1; OnPhase moves it on later.
            m_helm = new HelmStation(this, helm, room);
            m_helm.SetPhase(1);

            for (int i = 0; i < Layout.Capstans.Length; i++)
            {
                // cap is declared inside the loop and assigned only after SpawnStation returns.
                // Each delegate captures its own cap, sees null until the constructor finishes,
                // and handles null by refusing to hit, to enter or to aim, and by choosing to
                // exit.
                int s = i;
                CapstanStation cap = null;
                // Even capstans start aimed at Layout.Bearing(s, 1) and odd ones at
                // Layout.Bearing(s, 4).
                int lamp = i % 2 == 0 ? 1 : 4;
                // Capstans 0 and 1 wake in phase 1 on their own; the rest wake in phase 2 and wait
                // for the boss, which wakes them through WakeStations(2) when the beat ends.
                KitStation k = SpawnStation(Templates.Capstan, Layout.Capstans[i], new StationSpec
                {
                    Kind = "Capstan",
                    WakePhase = i < 2 ? 1 : 2,
                    WakeByBoss = i >= 2,
                    BlockerLocal = Layout.CapstanBlocker,
                    DrawnSeatLocal = Layout.CapstanSeat,
                    AimInitial = Layout.Bearing(s, lamp),
                    ExitAfterIdle = Tuning.CapstanIdleExit,
                    CanHit = delegate(KitStation ks, Player h) { return cap != null && cap.BotCanHit(); },
                    ShouldEnter = delegate(KitStation ks, Player h) { return cap != null && cap.Job() >= 0; },
                    ShouldExit = delegate(KitStation ks, Player h) { return cap == null || cap.BotShouldExit(); },
                    BotAim = delegate(KitStation ks, Player h) { return cap == null ? (Vector2?)null : cap.BotAim(); },
                });
                cap = new CapstanStation(this, k, s, room);
                m_capstans.Add(cap);
            }

            // The two side guns wake in phase 1; the two up guns wake in phase 2 and, like the
            // later capstans, wait for the boss. Each gun gets its own arc pair.
            AddGun(Templates.GunR, Layout.GunR, 1, Layout.GunSideSeat, Layout.GunSideMuzzle,
                new Vector2(-60f, 60f));
            AddGun(Templates.GunL, Layout.GunL, 1, Layout.GunSideSeat, Layout.GunSideMuzzle,
                new Vector2(120f, 240f));
            AddGun(Templates.GunUp, Layout.GunsUp[0], 2, Layout.GunUpSeat, Layout.GunUpMuzzle,
                new Vector2(30f, 150f));
            AddGun(Templates.GunUp, Layout.GunsUp[1], 2, Layout.GunUpSeat, Layout.GunUpMuzzle,
                new Vector2(30f, 150f));
            for (int i = 0; i < m_arms.Length; i++)
            {
                m_arms[i] = new ArmVisual(this, room, "HafgufaArm" + i);
            }
            m_lash = new LashAttack(this, room);
            m_green = new GreenWater(this);
            // The drift component lives on a child of the boss and starts without being enabled
            // here; OnFightStart turns it on.
            GameObject driftHost = new GameObject("HafgufaDrift");
            driftHost.transform.SetParent(transform, false);
            m_drift = driftHost.AddComponent<HafgufaDrift>();
            m_drift.Boss = this;

            // The station count is the helm plus every capstan and every gun.
            Ctx.Log.Info("Hafgufa arena: " + m_hiddenArt.Count + " colosseum sprites hidden, "
                + m_cleats.Length + " cleats, " + (1 + m_capstans.Count + m_guns.Count) + " stations");
        }

        /// <summary>
        /// Uses the same late binding as the capstans: the delegates read gun, which is assigned
        /// after the station spawns. WakeByBoss holds exactly when wakePhase is above 1.
        /// </summary>
        private void AddGun(GameObject template, Vector2 at, int wakePhase, Vector2 seat,
            float muzzle, Vector2 arc)
        {
            GunStation gun = null;
            KitStation k = SpawnStation(template, at, new StationSpec
            {
                Kind = "Gun",
                WakePhase = wakePhase,
                WakeByBoss = wakePhase > 1,
                DrawnSeatLocal = seat,
                ApplyBossDamage = true,
                LineOfSight = true,
                ExitAfterIdle = Tuning.GunIdleExit,
                CanHit = delegate(KitStation ks, Player h) { return gun != null && gun.BotCanHit(h); },
                ShouldEnter = delegate(KitStation ks, Player h) { return gun != null && gun.BotShouldEnter(h); },
                BotAim = delegate(KitStation ks, Player h) { return gun == null ? (Vector2?)null : gun.BotAim(h); },
            });
            gun = new GunStation(this, k) { Seat = seat, Muzzle = muzzle, Arc = arc };
            m_guns.Add(gun);
        }

        // hides the colosseum's art, except the sizeable sprites inside the
        // kept band low in the room
        private void HideColosseumArt(Room room)
        {
            // Sprites are tested by renderer bounds measured from the room origin. A sprite is
            // kept when it reaches x 37 or more, starts at x 53 or less, and its bottom lies at y
            // -60 or lower, and when its size vector is longer than 0.1. Sprites without a
            // renderer are always hidden. Inactive children are included, so art that is switched
            // on later is caught as well.
            Vector3 origin = room.transform.position;
            exSprite[] art = room.GetComponentsInChildren<exSprite>(true);
            foreach (exSprite sprite in art)
            {
                Renderer r = sprite.GetComponent<Renderer>();
                if (r != null)
                {
                    Bounds b = r.bounds;
                    bool inBand = b.max.x - origin.x >= 37f
                        && b.min.x - origin.x <= 53f
                        && b.min.y - origin.y <= -60f;
                    if (inBand && b.size.sqrMagnitude > 0.01f)
                    {
                        continue;
                    }
                }
                m_hiddenArt.Add(sprite);
                sprite.enabled = false;
            }
        }

        private exSprite Floor(Room room, EnvStrip strip, Vector2 local, float z, bool play)
        {
            // The sprite is created flat, with no height; its z is then forced to the given depth.
            exSprite sprite = KitArt.CreateSprite(room.transform, Templates.EnvSheet,
                strip.Name, 0, World(local), strip.Anchor, false, 0f);
            sprite.offset = strip.Offset;
            // A single-frame strip is left unanimated; only strips with more frames get an
            // animation, which plays when play is true.
            if (strip.Frames > 1)
            {
                KitArt.Animate(sprite, null, Templates.Env[strip.Name], play);
            }
            Vector3 p = sprite.transform.position;
            sprite.transform.position = new Vector3(p.x, p.y, z);
            return sprite;
        }

        private void Standing(Room room, EnvStrip strip, Vector2 local, float height)
        {
            // Unlike Floor, this passes true and a height to CreateSprite and names the object
            // after the strip.
            exSprite sprite = KitArt.CreateSprite(room.transform, Templates.EnvSheet, strip.Name, 0,
                World(local), strip.Anchor, true, height);
            sprite.offset = strip.Offset;
            sprite.gameObject.name = strip.Name;
        }

        private static Rect CentredRect(Vector2 c, Vector2 size)
        {
            // Turns a centre and size into a corner rect: c (10, 20) and size (4, 6) give Rect(8,
            // 17, 4, 6).
            return new Rect(c.x - size.x * 0.5f, c.y - size.y * 0.5f, size.x, size.y);
        }

        // outward = away from the room's centre
        private static Vector2 OutwardOf(Vector2 a, Vector2 b)
        {
            // Takes the left-hand normal of a→b and flips it when it points toward the origin. For
            // a (0, 10) and b (10, 10) the normal is (0, 1), and the midpoint (5, 10) gives a dot
            // product of 10, so (0, 1) is kept. A segment whose midpoint is the origin keeps the
            // left-hand normal.
            Vector2 along = (b - a).normalized;
            Vector2 normal = new Vector2(-along.y, along.x);
            Vector2 mid = (a + b) * 0.5f;
            if (Vector2.Dot(normal, mid - new Vector2(0f, 0f)) < 0f)
            {
                normal = -normal;
            }
            return normal;
        }

        // a rotated collider of exact width, lengthened by its width so the
        // pieces overlap at their ends
        private void RotatedBox(Transform parent, Room room, string name, Vector2 a, Vector2 b,
            float width, Vector2 outward, int layer)
        {
            // The centre is moved outward by half the width, so the box's inner face lies on the
            // a→b line. The length is the segment plus one width, so the box runs half a width
            // past each end. For a (0, 0), b (30, 40) and width 4, the box is 54 long, about
            // 53.13° from the x axis, and 50 deep.
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            Vector2 centre = (a + b) * 0.5f + outward * (width * 0.5f);
            go.transform.position = World(centre);
            Vector2 along = b - a;
            go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
            go.transform.localScale = Vector3.one;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(along.magnitude + width, width, 50f);
        }

        private void Box(Transform parent, Room room, string name, Vector2 centre, Vector2 size, int layer)
        {
            // An axis-aligned version of RotatedBox, centred on the given point with the same
            // 50-unit depth.
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.position = World(centre);
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(size.x, size.y, 50f);
        }

        protected override KitBody SpawnBodies(Room room)
        {
            // Called again here, since the head's controller needs Hold and Board whether or not
            // BuildArena ran. Fallback is chosen when the kit reports a failed arena or when no
            // Cleat object was made.
            InitLogic();
            KitBody body = KitBodies.Spawn<KrakenBrain>(this, Templates.Head, Layout.HeadIntroPivot,
                "Hafgufa");
            body.SetHurtSound(SoundSet.Hurt, 0.25f);
            body.RefuseStatuses = true;
            Head = new HeadController(this, body, room);
            DelistHead();
            if (ArenaFailed || m_cleats[0] == null)
            {
                m_fallback = true;
                Ctx.Log.Error("Hafgufa's arena did not build: the head surfaces on its own so the fight stays winnable");
            }
            return body;
        }

        // keeps the head off the level's spawned-monsters list
        private void DelistHead()
        {
            // Called here and again on every KitUpdate, so the head is removed again whenever it
            // shows up on the level's spawned list.
            if (Head == null || Head.Body == null)
            {
                return;
            }
            SystemLevel level = Singleton<SystemLevel>.Get;
            List<GameObject> spawned = level != null ? level.GetMonstersSpawned() : null;
            GameObject go = Head.Body.gameObject;
            if (spawned != null && spawned.Contains(go))
            {
                level.OnMonsterDespawned(go);
            }
        }

        protected override IEnumerator Intro()
        {
            // The hero's side and position go into Hold before Wanted() is asked, so the first
            // wraps follow where the hero is standing.
            UpdateHero();
            Hold.HeroSide = HeroSide;
            Hold.HeroY = HeroLocal.y;
            Hold.HeroX = HeroLocal.x;
            // Each wanted entry is wrapped by the arm with the same index, one at a time, with
            // IntroArmStagger between them; the head surfaces after the first arm's wait.
            List<int> want = Hold.Wanted();
            for (int i = 0; i < Hold.Arms.Length && i < want.Count; i++)
            {
                Hold.TryWrap(Hold.Arms[i], want[i]);
                yield return new WaitForSeconds(Tuning.IntroArmStagger);
                if (i == 0 && Head != null)
                {
                    Head.IntroSurface();
                }
            }
            // Covers the case where no arm wrapped, for example when Wanted() came back empty, so
            // the head still surfaces before the fight.
            if (Head != null && Head.State == HeadState.Down)
            {
                Head.IntroSurface();
            }
            // A fixed 2.45-second hold after the last wrap, before the intro ends.
            yield return new WaitForSeconds(2.45f);
        }

        protected override void OnFightStart()
        {
            // The fight clock and Hold's timers restart, so blow times and arm timers count from
            // the start of the fight.
            m_time = 0f;
            Hold.ResetTimers();
            if (m_lash != null)
            {
                m_lash.Schedule(1, true);
            }
            if (m_drift != null)
            {
                m_drift.enabled = true;
            }
            KitSelfTest.Note("hafgufa fight: L " + Deck.L.ToString("0.00") + ", coils " + CoilCount());
        }

        /// <summary>
        /// Deck and helm always follow the new phase. Phase 2 starts the beat; phase 3 sets the
        /// head riding.
        /// </summary>
        protected override void OnPhase(int phase)
        {
            Deck.Phase = phase;
            if (m_helm != null)
            {
                m_helm.SetPhase(phase);
            }
            if (phase == 2)
            {
                // the cleats let go and every station falls silent for the
                // beat; the beat ends on a timer
                m_beat = true;
                // Wind-ups are refunded before the stations are suspended, so a shot that was
                // charging is given back and not lost.
                m_beatTimer = Tuning.Phase2Beat;
                foreach (CapstanStation cap in m_capstans)
                {
                    cap.RefundIfWindingUp();
                }
                foreach (GunStation gun in m_guns)
                {
                    gun.RefundIfWindingUp();
                }
                SetStationsSuspended(true);
                if (m_lash != null)
                {
                    m_lash.Cancel();
                }
                if (m_green != null)
                {
                    m_green.Reset();
                }
                // The arms let go first and then every capstan coil, which leaves no cleat held;
                // the blows are then cleared so no pin stays partway out through the beat.
                Hold.LetGoAll();
                foreach (CapstanStation cap in m_capstans)
                {
                    ReleaseCapstanCoil(cap);
                }
                foreach (CleatState c in Board)
                {
                    c.Blows = 0;
                }
                Deck.Calm = true;
                if (Head != null)
                {
                    Head.Roar(HeadState.Dive);
                }
            }
            else if (phase == 3)
            {
                // a head already above water just roars again
                if (Head != null)
                {
                    Head.SetRide(true);
                    if (Head.State == HeadState.Up || Head.State == HeadState.Heave)
                    {
                        Head.Roar(HeadState.Up);
                    }
                }
            }
        }

        /// <summary>
        /// m_beat is cleared even when the fight is already over, so KitUpdate stops counting. The
        /// waking steps only run while the fight is still on.
        /// </summary>
        private void EndPhase2Beat()
        {
            m_beat = false;
            if (m_ended || Won || Killed)
            {
                return;
            }
            WakeStations(2);
            BowAwake = true;
            // Only bow cleats are woken. A missing Cleat object is handled by marking its board
            // entry awake directly.
            for (int i = 0; i < Board.Length; i++)
            {
                if (!Layout.IsBow(i))
                {
                    continue;
                }
                if (m_cleats[i] != null)
                {
                    m_cleats[i].Wake();
                }
                else
                {
                    Board[i].Awake = true;
                }
            }
            foreach (CapstanStation cap in m_capstans)
            {
                cap.WakeBow();
            }
            Deck.Calm = false;
            SetStationsSuspended(false);
            // Hold's timers restart and the lash is scheduled for phase 2 once the stations come
            // back.
            Hold.ResetTimers();
            if (m_lash != null)
            {
                m_lash.Schedule(2, false);
            }
            KitSelfTest.Note("phase 2 beat over: bow cleats, fore capstans and stern guns awake");
        }

        protected override void OnBossDying(DamageInfo info)
        {
            // Ending the fight turns off the Hold, calms the deck, cancels the lash and disables
            // the drift, so nothing acts on a dead boss.
            m_ended = true;
            m_beat = false;
            if (Head != null)
            {
                Head.Die();
            }
            Hold.Enabled = false;
            Deck.Calm = true;
            if (m_lash != null)
            {
                m_lash.Cancel();
            }
            if (m_drift != null)
            {
                m_drift.enabled = false;
            }
        }

        protected override void OnHeroKilledKit(Player hero)
        {
            // The same shutdown as on the boss's death, except that the head is not killed: it
            // releases its filter and roars once if it is up.
            m_ended = true;
            m_beat = false;
            Hold.Enabled = false;
            if (m_drift != null)
            {
                m_drift.enabled = false;
            }
            if (m_lash != null)
            {
                m_lash.Cancel();
            }
            if (Head != null)
            {
                Head.ReleaseFilter();
                if (Head.State == HeadState.Up)
                {
                    Head.Roar(HeadState.Up);
                }
            }
        }

        protected override void OnFrozen(bool frozen)
        {
            if (m_drift != null)
            {
                // Unfreezing never turns the drift back on after the fight has ended.
                m_drift.enabled = !frozen && !m_ended;
            }
        }

        protected override void OnCleanup()
        {
            // Clears the hull by the stored room id, and releases the head's filter.
            KrakenPatches.ClearHull(m_roomId);
            if (Head != null)
            {
                Head.ReleaseFilter();
            }
        }

        protected override void KitUpdate()
        {
            float dt = Time.deltaTime;
            // A frame with no elapsed time (for example while paused) skips everything, timers
            // included.
            if (dt <= 0f || Hold == null)
            {
                return;
            }
            m_time += dt;
            DelistHead();
            UpdateHero();
            // live is taken before the beat timer is checked, so the frame that ends the beat
            // still counts as not live; the stations and arms act from the next frame.
            bool live = Fighting && !m_beat && !m_ended && m_heroAlive;

            if (m_beat && !m_ended)
            {
                m_beatTimer -= dt;
                if (m_beatTimer <= 0f)
                {
                    EndPhase2Beat();
                }
            }

            Hold.HeroSide = HeroSide;
            Hold.HeroY = HeroLocal.y;
            Hold.HeroX = HeroLocal.x;
            // The head counts as away only when it is not riding and is Down or Resting.
            Hold.HeadAway = Head != null && !Head.Riding
                && (Head.State == HeadState.Down || Head.State == HeadState.Resting);
            Hold.Riding = Head != null && Head.Riding;
            // In fallback the Hold stays off even during live play; the head's FallbackStep stands
            // in for it.
            Hold.Enabled = live && !m_fallback;
            Hold.Step(dt);

            // the deck, then the head
            Deck.Phase = Phase;
            // The deck is stepped with the sum of active pulls from Hold, after Hold's own step,
            // so it sees this frame's holds.
            Deck.Step(dt, Hold.ActiveSum());
            if (Head != null)
            {
                if (m_fallback && live)
                {
                    FallbackStep(dt);
                }
                Head.Step(dt, HeroLocal, SomeoneNear());
            }

            // blows on a cleat are forgotten when it is no longer held or the
            // hero has left its foothold (a bot: when it is not the bot's
            // target and no blow landed for two seconds)
            Player heroP = BossKit.Util.Hero();
            // With no hero, a far-off point makes every foothold test fail, so any stored blows
            // are cleared.
            Vector2 heroLocal = heroP != null ? RoomLocal(heroP.transform.position) : new Vector2(9999f, 9999f);
            bool botHero = IsBotHero(heroP);
            int pushIndex = botHero ? BotPinTarget() : -1;
            for (int i = 0; i < Board.Length; i++)
            {
                CleatState c = Board[i];
                // A human loses blows by stepping out of the cleat's foothold. A bot loses them on
                // any cleat other than its current pin target once more than BotBlowLeak seconds
                // have passed since that cleat's last blow.
                bool leftFoothold = botHero ? i != pushIndex && m_time - c.LastBlow > Tuning.BotBlowLeak
                    : !Layout.InFoothold(i, heroLocal);
                if (c.Blows > 0 && (!c.Held || leftFoothold))
                {
                    c.Blows = 0;
                }
                bool covered = PinCovered(i);
                // A cleat is marked as a threat only when it is live, held and awake, when its
                // side would drown while the other rail is not already under, when the head is not
                // resting, when the pin is not covered, and when Hold says that pulling this cleat
                // frees something.
                bool threat = live && c.Held && c.Awake && Deck.WouldDrown(c.Side)
                    && !Deck.IsUnder(-c.Side) && (Head == null || !Head.Resting)
                    && !covered && Hold.PullFrees(i);
                if (m_cleats[i] != null)
                {
                    m_cleats[i].Refresh(threat, covered, m_time);
                }
            }

            foreach (ArmVisual a in m_arms)
            {
                if (a != null)
                {
                    a.Tick(dt);
                }
            }
            if (m_lash != null)
            {
                m_lash.Step(dt, live && !m_fallback);
            }
            if (m_green != null)
            {
                m_green.Step(dt, live && !m_fallback);
            }
            if (m_helm != null)
            {
                // The helm is active while the head's opening is live or any held pin is partway
                // out.
                m_helm.Tick(Fighting && !m_ended && (Head != null && Head.OpeningLive || AnyPinPartOut()));
            }
            foreach (CapstanStation cap in m_capstans)
            {
                cap.Tick(dt);
            }
            if (Overlays != null)
            {
                Overlays.Tick(dt, Deck, live, m_capstans);
            }
        }

        protected override void KitLateUpdate()
        {
            // guard against anything re-enabling the hidden colosseum art
            foreach (exSprite sprite in m_hiddenArt)
            {
                // Anything that re-enabled the hidden art during the frame is switched off again
                // before rendering.
                if (sprite != null && sprite.enabled)
                {
                    sprite.enabled = false;
                }
            }
            // Visuals are applied after every logic step for the frame, so each one shows the
            // final state of that frame.
            foreach (Cleat c in m_cleats)
            {
                if (c != null)
                {
                    c.Apply();
                }
            }
            foreach (ArmVisual a in m_arms)
            {
                if (a != null)
                {
                    a.Apply();
                }
            }
            foreach (CapstanStation cap in m_capstans)
            {
                cap.Coil.Apply();
            }
            if (m_lash != null)
            {
                m_lash.Apply();
            }
            if (m_helm != null)
            {
                m_helm.Apply();
            }
            if (Overlays != null)
            {
                Overlays.Apply();
            }
            if (Head != null)
            {
                Head.ApplyVisibility();
            }
        }

        // without a working arena the head breaks the rail on the hero's
        // side every two seconds while it is down
        private void FallbackStep(float dt)
        {
            // Riding is forced off each step. Leaving Down resets the timer, so the two seconds
            // must be spent continuously Down. A hero at x -5 gives side -1 and a strike on the
            // port rail at the hero's y.
            Head.SetRide(false);
            if (Head.State != HeadState.Down)
            {
                m_fallbackTimer = 0f;
                return;
            }
            m_fallbackTimer += dt;
            if (m_fallbackTimer >= 2f)
            {
                m_fallbackTimer = 0f;
                Head.OnRailUnder(HeroLocal.x >= 0f ? 1 : -1, HeroLocal.y);
            }
        }

        private void UpdateHero()
        {
            Player hero = BossKit.Util.Hero();
            // The hero counts as alive only with a health component that reports alive; a null
            // hero keeps the old HeroLocal and HeroSide.
            m_heroAlive = hero != null && hero.GetHealthComponent() != null
                && hero.GetHealthComponent().IsAlive();
            if (hero == null)
            {
                return;
            }
            HeroLocal = RoomLocal(hero.transform.position);
            // Inside ±HeroHalfDeadZone the side keeps its previous value, so a hero on the
            // centreline does not flip the arms back and forth.
            if (HeroLocal.x > Tuning.HeroHalfDeadZone)
            {
                HeroSide = 1;
            }
            else if (HeroLocal.x < -Tuning.HeroHalfDeadZone)
            {
                HeroSide = -1;
            }
        }

        private void OnArmChanged(ArmState a)
        {
            // Going Taut throws a splash at the rail line on the cleat's side, level with that
            // cleat.
            if (a.Phase == ArmPhase.Taut && a.Cleat >= 0)
            {
                KitFx.SpawnFx(Templates.Splash,
                    World(new Vector2(Layout.RailLine * Board[a.Cleat].Side, Layout.Cleats[a.Cleat].y)),
                    0f);
            }
            ArmVisual v = a.Id >= 0 && a.Id < m_arms.Length ? m_arms[a.Id] : null;
            if (v == null)
            {
                return;
            }
            // The arm visual is moved to its cleat when it starts to rise, and only then; the
            // other phases just change what is shown.
            if (a.Phase == ArmPhase.Rise && a.Cleat >= 0)
            {
                v.PlaceAtCleat(a.Cleat);
            }
            v.Show(a.Phase);
            if (a.Phase == ArmPhase.Hold && a.Cleat >= 0)
            {
                KitSelfTest.Note("coil fast on cleat " + a.Cleat + " (L " + Deck.L.ToString("0.00") + ")");
            }
        }

        private void OnHeaveStarted(ArmState a)
        {
            KitSelfTest.Note("heave pulls on cleat " + a.Cleat + " (L " + Deck.L.ToString("0.00") + ")");
        }

        /// <summary>
        /// Sound and note always play, but the head only answers during live, non-fallback
        /// fighting; in fallback FallbackStep drives the rail strikes instead.
        /// </summary>
        private void OnRailUnder(int side)
        {
            BossKit.Util.PlaySound(SoundSet.RailUnder, transform);
            KitSelfTest.Note("rail under: " + (side > 0 ? "starboard" : "port"));
            if (Head != null && Fighting && !m_beat && !m_ended && !m_fallback)
            {
                Head.OnRailUnder(side, HeroLocal.y);
            }
        }

        private void OnBlow(Cleat cleat)
        {
            // Blows do not count outside live play or while the head covers the cleat's side.
            if (!PinsLive || PinCovered(cleat.Index))
            {
                return;
            }
            CleatState state = cleat.State;
            state.Blows++;
            state.LastBlow = m_time;
            KitSelfTest.Note("pin blow " + state.Blows + " on cleat " + state.Index
                + (cleat.Green ? " (green)" : " (iron)"));
            // the third blow knocks the pin out
            if (state.Blows == 1)
            {
                // Blows 1 and 2 only play a knock; any count from 3 up knocks the pin out. PinOut
                // resets the count to 0, so the next blow starts again at 1.
                BossKit.Util.PlaySound(SoundSet.PinKnock1, transform);
                return;
            }
            if (state.Blows == 2)
            {
                BossKit.Util.PlaySound(SoundSet.PinKnock2, transform);
                return;
            }
            BossKit.Util.PlaySound(SoundSet.PinKnock3, transform);
            PinOut(cleat);
        }

        private void PinOut(Cleat cleat)
        {
            // The side is read before the holder is cleared, because the lurch direction depends
            // on it.
            CleatState state = cleat.State;
            int side = state.Side;
            cleat.FlyOut();
            // the holder lets go
            if (state.Holder == Holder.Arm)
            {
                // An arm holder is let go through Hold; a capstan holder is found by list
                // position, and an id out of range is skipped.
                Hold.LetGo(state.Index);
            }
            else if (state.Holder == Holder.Capstan && state.HolderId >= 0
                && state.HolderId < m_capstans.Count)
            {
                ReleaseCapstanCoil(m_capstans[state.HolderId]);
            }
            state.Holder = Holder.None;
            state.Blows = 0;
            // the deck lurches away from the loose pin
            Deck.Jump(-side);
            // The deck jumps away from the cleat's side. A starboard pin (side 1) makes both the
            // deck jump and the shove of every loose body go toward -1, that is port.
            LooseBodies(m_scratch);
            HafgufaDrift.Shove(m_scratch, new Vector2(-side, 0f), Tuning.LurchPushSpeed, Tuning.LurchPushTime);
            BossKit.Util.PlaySound(SoundSet.PinOut, transform);
            KitSelfTest.Note("pin out on cleat " + state.Index + ": lurch toward "
                + (side > 0 ? "port" : "starboard"));
        }

        // the helm spin: a deck jump plus a shove for a loose hero
        internal void HardOver(int side)
        {
            // The deck always jumps toward side, but only a loose hero is shoved; bodies that are
            // braced or in an excluded state stay put.
            Deck.Jump(side);
            Player hero = BossKit.Util.Hero();
            if (hero != null && IsLoose(hero))
            {
                m_scratch.Clear();
                m_scratch.Add(hero);
                HafgufaDrift.Shove(m_scratch, new Vector2(side, 0f), Tuning.HardOverPushSpeed, Tuning.HardOverPushTime);
            }
            BossKit.Util.PlaySound(SoundSet.HardOver, transform);
            KitSelfTest.Note("hard over " + (side > 0 ? "starboard" : "port"));
        }

        /// <summary>
        /// A sleeping cleat refunds the capstan's cooldown. A cleat that is already held only has
        /// its blows cleared, which drives the pin home. Otherwise any arm on the cleat lets go and
        /// the capstan's old coil is released, then the capstan takes the new one.
        /// </summary>
        internal void Belay(CapstanStation cap, int cleat, bool bot)
        {
            CleatState c = Board[cleat];
            if (!c.Awake)
            {
                cap.St.RefundCooldown();
                return;
            }
            if (c.Held)
            {
                if (c.Blows > 0)
                {
                    KitSelfTest.Note("capstan " + cap.Index + " drove the pin home on cleat " + cleat);
                }
                c.Blows = 0;
                return;
            }
            // The net change in coil weight: the new cleat's side minus the side of the cleat this
            // capstan held before. Moving from a port cleat (-1) to a starboard one (1) gives
            // 2×CoilWeight; re-belaying on the same side gives 0.
            float side = c.Side * Tuning.CoilWeight;
            if (cap.CoilCleat >= 0)
            {
                side -= Board[cap.CoilCleat].Side * Tuning.CoilWeight;
            }
            if (bot)
            {
                // the bot never belays where a rail would drown
                if (!Hold.Allowed(side, 0f) || !Hold.RoomOnRail(c.Side, cap.OwnCoilOn(c.Side) ? 1 : 0))
                {
                    // Only a bot is checked: Hold must allow the weight change, and the rail must
                    // have room, counting this capstan's own coil on that side when it has one.
                    cap.St.RefundCooldown();
                    KitSelfTest.Note("bot belay refused: it would drown a rail");
                    return;
                }
            }
            if (Hold.IsTargeted(cleat))
            {
                Hold.LetGo(cleat);
                KitSelfTest.Note("capstan " + cap.Index + " took cleat " + cleat + " from a kraken arm");
            }
            ReleaseCapstanCoil(cap);
            c.Holder = Holder.Capstan;
            c.HolderId = cap.Index;
            c.Blows = 0;
            cap.CoilCleat = cleat;
            cap.Coil.PlaceAtCleat(cleat);
            cap.Coil.Show(ArmPhase.Wrap);
            KitSelfTest.Note("capstan " + cap.Index + " belayed cleat " + cleat);
        }

        /// <summary>
        /// The board entry is cleared only while this capstan is still recorded as its holder, so a
        /// cleat already taken by someone else is left alone. The capstan's own CoilCleat is always
        /// reset.
        /// </summary>
        private void ReleaseCapstanCoil(CapstanStation cap)
        {
            if (cap == null || cap.CoilCleat < 0)
            {
                return;
            }
            CleatState c = Board[cap.CoilCleat];
            if (c.Holder == Holder.Capstan && c.HolderId == cap.Index)
            {
                c.Holder = Holder.None;
                c.Blows = 0;
            }
            cap.CoilCleat = -1;
            cap.Coil.Show(ArmPhase.Whip);
        }

        private int CoilCount()
        {
            // Counts held cleats, for the self-test note only.
            int n = 0;
            foreach (CleatState c in Board)
            {
                if (c.Held)
                {
                    n++;
                }
            }
            return n;
        }

        // any held pin partway out
        private bool AnyPinPartOut()
        {
            // A held pin with at least one blow but fewer than PinBlowsOut counts as partway out.
            foreach (CleatState c in Board)
            {
                if (c.Held && c.Blows > 0 && c.Blows < Tuning.PinBlowsOut)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool Braced(Vector2 local)
        {
            // A position is braced when it lies in the foothold of any cleat that is held and
            // awake.
            for (int i = 0; i < Board.Length; i++)
            {
                if (Board[i].Held && Board[i].Awake && Layout.InFoothold(i, local))
                {
                    return true;
                }
            }
            return false;
        }

        // does the head's strike reach a rail tile (Y only)?
        internal bool HeadSparesTile(int side, int k)
        {
            if (Head == null || !Head.Shown || Head.Side != side)
            {
                return false;
            }
            // Returns true when the head is shown on that side and tile k's vertical centre
            // (WaveTileY0 + k×WaveTileStep + half height) lies within 32 units of the head's hit
            // centre in y. Only y is compared.
            return Mathf.Abs(Layout.WaveTileY0 + Layout.WaveTileStep * k + Layout.WaveTileHalfHeight - (Head.Pivot.y + Layout.HeadHitCentre.y))
                < 32f;
        }

        internal float DriftSpeedAt(Player p)
        {
            // Braced bodies and all times outside DriftOn get zero.
            if (!DriftOn || p == null || Braced(RoomLocal(p.transform.position)))
            {
                return 0f;
            }
            // The speed takes its sign from L; the phase is clamped to 1..3 before it indexes
            // DriftMax, so DriftMax is read at index 1, 2 or 3.
            return Deck.L * Tuning.DriftMax[Mathf.Clamp(Phase, 1, 3)];
        }

        private bool IsLoose(Player p)
        {
            if (p == null || p.GetHealthComponent() == null || !p.GetHealthComponent().IsAlive())
            {
                return false;
            }
            if (Head != null && p == Head.Body.Player)
            {
                return false;
            }
            // Player states 1, 8 and 10 through 13 never count as loose, nor do dead players or
            // the head's own body.
            int state = (int)p.GetState();
            if (state == 1 || state == 8 || (state >= 10 && state <= 13))
            {
                return false;
            }
            return !Braced(RoomLocal(p.transform.position));
        }

        // loose, alive bodies: the hero plus the spawned players inside the
        // arena. Scratch list, valid until the next call
        internal void LooseBodies(List<Player> into)
        {
            // The list is cleared first. The hero is added if loose; spawned players count only
            // when they are loose, not the hero, and inside the arena.
            into.Clear();
            Player hero = BossKit.Util.Hero();
            if (IsLoose(hero))
            {
                into.Add(hero);
            }
            SystemLevel level = Singleton<SystemLevel>.Get;
            List<GameObject> spawned = level != null ? level.GetMonstersSpawned() : null;
            if (spawned == null)
            {
                return;
            }
            foreach (GameObject go in spawned)
            {
                if (go == null)
                {
                    continue;
                }
                Player p = go.GetComponent<Player>();
                if (p != null && p != hero && IsLoose(p) && Arena != null
                    && KitRoom.Inside(Arena, go.transform.position))
                {
                    into.Add(p);
                }
            }
        }

        // someone within reach of the head's pivot
        private bool SomeoneNear()
        {
            // 3600 is 60 squared, so reach means 60 units from the pivot. The hero is checked
            // separately after the loose list, so a braced hero near the head still counts.
            if (Head == null)
            {
                return false;
            }
            Vector2 pivot = Head.Pivot;
            LooseBodies(m_scratch);
            foreach (Player p in m_scratch)
            {
                if ((RoomLocal(p.transform.position) - pivot).sqrMagnitude
                    <= 3600f)
                {
                    return true;
                }
            }
            Player hero = BossKit.Util.Hero();
            if (hero != null && m_heroAlive)
            {
                return (RoomLocal(hero.transform.position) - pivot).sqrMagnitude
                    <= 3600f;
            }
            return false;
        }

        public override bool GetVulnerable()
        {
            if (!GetAttackable() || Head == null)
            {
                return false;
            }
            // The boss is open to attack while the eye is open or the bot has a green pin or an
            // escape pin to go for.
            return Head.EyeOpen || NearestGreenPin() >= 0 || EscapePin() >= 0;
        }

        // the head while its eye is open, else the bot's pin, else the hero
        public override Vector2 GetVulnerableTargetPosition()
        {
            // The eye comes first; the pin target returns -1 while the eye is open, so only one
            // branch below it can apply.
            if (Head != null && Head.EyeOpen)
            {
                return (Vector2)World(Head.BotAim) - WeakpointOffset;
            }
            int pin = BotPinTarget();
            if (pin >= 0)
            {
                return (Vector2)World(Layout.PinCentre(pin)) - WeakpointOffset;
            }
            return HeroFallback();
        }

        // the bot's pin choice: a green pin if one is up, else the escape pin
        private int BotPinTarget()
        {
            // The eye being open overrides any pin, which also keeps KitUpdate's blow leak
            // applying to every cleat.
            if (Head != null && Head.EyeOpen)
            {
                return -1;
            }
            int green = NearestGreenPin();
            if (green >= 0)
            {
                return green;
            }
            return EscapePin();
        }

        // with a rail under and the head not engaging, the nearest held cleat
        // on that rail
        private int EscapePin()
        {
            // An escape pin exists only during live play, with a rail under, with the head not
            // riding and with no green pin up. The head must be Down, Resting or Diving.
            if (!PinsLive || Head == null || Head.Riding
                || !Deck.AnyUnder || NearestGreenPin() >= 0)
            {
                return -1;
            }
            if (Head.State != HeadState.Down && Head.State != HeadState.Resting && Head.State != HeadState.Dive)
            {
                return -1;
            }
            // If both rails were under, starboard would be chosen.
            int side = Deck.IsUnder(1) ? 1 : -1;
            int pin = -1;
            float best = float.MaxValue;
            for (int i = 0; i < Board.Length; i++)
            {
                if (Board[i].Held && Board[i].Awake && Board[i].Side == side)
                {
                    float d = (Layout.Cleats[i] - HeroLocal).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        pin = i;
                    }
                }
            }
            return pin;
        }

        internal static bool IsBotHero(Player hero)
        {
            if (hero == null)
            {
                return false;
            }
            // A hero with no player data counts as human.
            PlayerData data = hero.GetPlayerData();
            return data != null && data.IsBot;
        }

        public override Vector2 GetNonVulnerableTargetPosition()
        {
            // An Up head is returned without WeakpointOffset, unlike in the vulnerable target.
            if (Head != null && Head.State == HeadState.Up)
            {
                return World(Head.BotAim);
            }
            int pin = -1;
            float best = float.MaxValue;
            // The bot is sent to the nearest held, awake cleat on the side opposite L's sign; L =
            // 0 picks side 1.
            int away = Deck.L > 0f ? -1 : 1;
            for (int i = 0; i < Board.Length; i++)
            {
                if (Board[i].Held && Board[i].Awake && Board[i].Side == away)
                {
                    float d = (Layout.Cleats[i] - HeroLocal).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        pin = i;
                    }
                }
            }
            if (pin >= 0)
            {
                return World(Layout.PinCentre(pin));
            }
            return HeroFallback();
        }

        internal bool PinCovered(int i)
        {
            // Indices out of range and a missing head both count as not covered.
            return Head != null && i >= 0 && i < Board.Length && Head.Covers(Board[i].Side);
        }

        private int NearestGreenPin()
        {
            // Ties keep the lower index, since only a strictly smaller distance replaces the best.
            int green = -1;
            float greenDist = float.MaxValue;
            for (int i = 0; i < m_cleats.Length; i++)
            {
                if (m_cleats[i] != null && m_cleats[i].Green)
                {
                    float d = (Layout.Cleats[i] - HeroLocal).sqrMagnitude;
                    if (d < greenDist)
                    {
                        greenDist = d;
                        green = i;
                    }
                }
            }
            return green;
        }

        private UnityEngine.Vector2 HeroFallback()
        {
            // With no hero, the boss's own position is used, without the offset.
            Player hero = BossKit.Util.Hero();
            if (hero != null)
            {
                return (Vector2)hero.transform.position - WeakpointOffset;
            }
            return transform.position;
        }
    }
}
