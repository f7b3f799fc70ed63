/*
 * Runs the boss's cart on the physics tick and draws it every frame. FixedUpdate advances Sim and
 * then Fuse, checks tower dousing before the spark moves, raises Halted, Blasted or Doused, and
 * then places the ram, avoid and knot colliders, pushes a hero standing in the way and sets the
 * rumble. Knot hits are gathered during physics and passed on in LateUpdate before Draw. Light,
 * Douse and Snuff change the Sim and Fuse structs in place. Create must run Build before any
 * update, because both update methods skip work until m_built is set.
 */
using UnityEngine;
using BossKit;

namespace GoblinKingBoss
{
    // The boss's rail cart. It runs along RailLine in room-local coordinates
    // and carries the hopper, the beaded fuse rope with its three knots, the
    // spark, the steam and the crown mark. Hero blows on a knot are passed to
    // the boss; a lit spark burns back along the fuse, and the cart blasts
    // when it reaches the end unless a tower douses it first.
    internal sealed class RailCart : MonoBehaviour
    {
        public CartSim Sim;
        /// <summary>
        /// A struct field: Fuse.Step and the assignments in Light, Douse and Snuff change this copy
        /// directly.
        /// </summary>
        public FuseSim Fuse;
        public GrukkBoss Boss;
        public Room Room;

        private exSprite m_empty;
        private exSprite m_hopper;
        private exSprite m_spark;
        private exSprite m_steam;
        private exSprite m_mark;
        private exSpriteAnimation m_emptyAnim;
        private exSpriteAnimation m_hopperAnim;
        private exSpriteAnimation m_markAnim;
        private Transform m_ramPoint;
        private Transform m_avoidPoint;
        private GameObject m_ram;
        private GameObject m_avoid;
        private AudioSource m_rumble;
        private AudioSource m_burn;
        /// <summary>
        /// Seconds of hopper smoke still to show; Draw counts it down by frame time.
        /// </summary>
        private float m_hopperSmoke;

        // Knot hits arrive on the physics tick. The nearest one is parked
        // here and handed to the boss in LateUpdate.
        private int m_pendingKnot = -1;
        /// <summary>
        /// Squared distance from the blow to the pending knot; it is meaningful only while
        /// m_pendingKnot is 0 or more.
        /// </summary>
        private float m_pendingDist;

        /// <summary>
        /// Beads in the order Build made them, so bead k sits 19 + k * RopeStep behind the cart,
        /// the same walk Draw repeats.
        /// </summary>
        private readonly System.Collections.Generic.List<exSprite> m_rope
            = new System.Collections.Generic.List<exSprite>();
        private readonly Hittable[] m_knots = new Hittable[3];
        private readonly exSprite[] m_knotSprites = new exSprite[3];
        /// <summary>
        /// Frame-time clock that drives the knot flicker.
        /// </summary>
        private float m_knotClock;

        private bool m_showEmpty;

        private bool m_markFast;
        private bool m_markOn;
        private Vector2 m_markPoint;

        internal bool ShowEmpty { get { return m_showEmpty; } set { m_showEmpty = value; } }

        /// <summary>
        /// Current sideways push strength; it rises while the hero is in the way and decays once
        /// they leave.
        /// </summary>
        private float m_push;
        private bool m_built;
        /// <summary>
        /// Set only by Stop and never cleared: physics steps stop and pending knot hits are
        /// dropped, but LateUpdate still draws.
        /// </summary>
        private bool m_stopped;
        public bool EmptyFlipped;
        private bool m_knotNoted;

        public event System.Action Halted;
        /// <summary>
        /// Carries the cart's lap coordinate at the moment of the blast.
        /// </summary>
        public event System.Action<float> Blasted;
        /// <summary>
        /// Carries the tower index reported by Boss.TowerDousingAt.
        /// </summary>
        public event System.Action<int> Doused;

        /// <summary>
        /// The cart starts halted at rest, with s wrapped into the lap, and with a fresh fuse whose
        /// spark sits at knot 0's distance.
        /// </summary>
        public static RailCart Create(GrukkBoss boss, Room room, float s, int dir, float cruise)
        {
            GameObject go = new GameObject("GrukkRailCart");
            go.transform.SetParent(room.transform, false);
            // Positioned before Build so every sprite and knot created there starts at this point.
            go.transform.position = KitRoom.World(room, RailLine.At(s));
            RailCart c = go.AddComponent<RailCart>();
            c.Boss = boss;
            c.Room = room;
            c.Sim = new CartSim { S = RailLine.Wrap(s), V = 0f, Dir = dir,
                                  Mode = CartMode.Halted, Cruise = cruise };
            c.Fuse = new FuseSim
            {
                State = FuseState.Fresh,
                Timer = Tuning.FreshTime,
                SparkBack = FuseSim.KnotBack(0),
                SparkSpeed = Tuning.SparkSpeedP12,
            };
            c.Build();
            return c;
        }

        private void Build()
        {
            KitArt.Sheet body = Templates.Body.Sheet;
            KitArt.Sheet env = Templates.Env.Sheet;
            Vector3 at = transform.position;

            m_empty = KitArt.CreateSprite(transform, body, "GrukkEmptyRoll", 0,
                at, exPlane.Anchor.BotCenter, true);
            m_emptyAnim = KitArt.Animate(m_empty,
                new[] { Templates.Body["GrukkEmptyRoll"], Templates.Body["GrukkEmptyStop"] },
                Templates.Body["GrukkEmptyRoll"], true);
            KitArt.EnsureSoundReceiver(m_empty.gameObject);
            m_empty.gameObject.SetActive(false);

            m_hopper = KitArt.CreateSprite(transform, body, "GrukkHopper", 0,
                at, exPlane.Anchor.BotCenter, false);
            m_hopperAnim = KitArt.Animate(m_hopper,
                new[] { Templates.Body["GrukkHopper"], Templates.Body["GrukkHopperSmoke"] },
                Templates.Body["GrukkHopper"], true);

            // The rope beads along the fuse, then the three knots, each a
            // real Hittable with its sprite as a child.
            for (float b = 19f; b <= 56.01f; b += Tuning.RopeStep)
            {
                // Beads run from 19 behind, where the spark stops, to about 56; the 56.01 bound
                // keeps the last bead despite float drift in b.
                exSprite rope = KitArt.CreateSprite(transform, env, "GrukkRope", 0,
                    at, exPlane.Anchor.MidCenter, false);
                m_rope.Add(rope);
            }
            for (int i = 0; i < 3; i++)
            {
                // A for-loop variable is shared by every iteration, so without this copy each
                // handler would see i after the loop ends, which is 3.
                int idx = i;
                Hittable h = Hittable.Create(transform, "GrukkKnot" + i,
                    at, Tuning.KnotSize, eAllowedDamageSource.Player,
                    (hit, info) => OnKnot(idx, info));
                h.MinGap = Tuning.KnotHitGap;
                m_knots[i] = h;
                // Parented to the Hittable so the sprite follows it when Place moves the knot.
                m_knotSprites[i] = KitArt.CreateSprite(h.transform, env, "GrukkKnot", 0,
                    at, exPlane.Anchor.MidCenter, false);
            }
            m_spark = KitArt.CreateSprite(transform, env, "GrukkSpark", 0,
                at, exPlane.Anchor.MidCenter, false);
            KitArt.Animate(m_spark, null, Templates.Env["GrukkSpark"], true);
            m_steam = KitArt.CreateSprite(transform, env, "GrukkSteam", 0,
                at, exPlane.Anchor.BotCenter, false);
            KitArt.Animate(m_steam, null, Templates.Env["GrukkSteam"], true);
            m_mark = KitArt.CreateSprite(transform, env, "GrukkCrownMark", 0,
                at, exPlane.Anchor.MidCenter, false);
            m_markAnim = KitArt.Animate(m_mark,
                new[] { Templates.MarkFast },
                Templates.Env["GrukkCrownMark"], true);
            m_mark.gameObject.SetActive(false);

            // Empty markers that Place keeps ahead of the cart; the ram and avoid effects attach
            // to them.
            m_ramPoint = new GameObject("GrukkRamPoint").transform;
            m_ramPoint.SetParent(transform, false);
            m_avoidPoint = new GameObject("GrukkAvoidPoint").transform;
            m_avoidPoint.SetParent(transform, false);
            m_built = true;
            Place(true);
        }

        // Spawns the ram and avoid children once, owned by the given object.
        public void ArmRam(GameObject owner)
        {
            // Spawns only once, and does nothing without an owner.
            if (m_ram != null || owner == null) return;
            // Refreshes the marker positions so the effects spawn at the cart's current position.
            Place(true);
            m_ram = Fx.SpawnOwned(Templates.RamFx, m_ramPoint.position,
                m_ramPoint.eulerAngles.z, owner, 1f, m_ramPoint);
            if (Templates.Avoid != null)
            {
                m_avoid = Fx.SpawnOwned(Templates.Avoid, m_avoidPoint.position,
                    0f, owner, 1f, m_avoidPoint);
                Fx.SetLife(m_avoid, 0f);
            }
        }

        /// <summary>
        /// Accepts only hero hits and keeps the knot nearest the blow. For example, knots 6 px and
        /// 3 px away compare 36 against 9, so the second one wins.
        /// </summary>
        private void OnKnot(int i, DamageInfo info)
        {
            if (Boss == null || !KitHealth.IsHeroHit(info) || m_knots[i] == null) return;
            Boss.KnotsProven = true;

            // One line for the success log to prove that hits are landing.
            if (!m_knotNoted)
            {
                m_knotNoted = true;
                KitSelfTest.Note("a hero blow reached knot " + i
                    + " (the Hittable works)");
            }

            // Whichever knot is nearest the blow.
            Vector2 kp = m_knots[i].transform.position;
            Vector2 d = BlowCentre(info, kp) - kp;
            float sq = d.sqrMagnitude;
            if (m_pendingKnot < 0 || sq < m_pendingDist)
            {
                m_pendingKnot = i;
                m_pendingDist = sq;
            }
        }

        /// <summary>
        /// Tries the centre of the source's collider, then the source position, then the hero, then
        /// the fallback. The fallback is the knot itself, which gives a distance of zero.
        /// </summary>
        private static Vector2 BlowCentre(DamageInfo info, Vector2 fallback)
        {
            GameObject src = info != null && info.m_source != null ? info.m_source.m_source : null;
            if (src != null)
            {
                Collider c = src.GetComponent<Collider>();
                if (c == null) c = src.GetComponentInChildren<Collider>();
                if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                    return c.bounds.center;
                return src.transform.position;
            }
            Player p = Util.Hero();
            return p != null ? (Vector2)p.transform.position : fallback;
        }

        private void ResolveKnot()
        {
            // Clears the pending hit before the call so each hit is handed on once; hits that
            // arrive after Stop are discarded.
            if (m_pendingKnot < 0) return;
            int i = m_pendingKnot;
            m_pendingKnot = -1;
            if (Boss != null && !m_stopped) Boss.OnKnotHit(i);
        }

        /// <summary>
        /// The spark starts at knot i, so the blast comes after (KnotBack(i) - 19) / sparkSpeed
        /// seconds; a knot 50 behind at speed 10 gives 3.1 s.
        /// </summary>
        public void Light(int i, float sparkSpeed)
        {
            Fuse.State = FuseState.Lit;
            Fuse.SparkBack = FuseSim.KnotBack(i);
            Fuse.SparkSpeed = sparkSpeed;
            Sim.Panic = true;
            // Stops any earlier burn loop first so relighting doesn't stack loops.
            Sfx.Stop(ref m_burn);
            m_burn = Sfx.Loop("GrukkFuseBurn", transform);
        }

        public void Douse(int tower)
        {
            // FuseSim.Step counts SteamTime down and then returns the fuse to Fresh.
            Fuse.State = FuseState.Steaming;
            Fuse.Timer = Tuning.SteamTime;
            Sim.Panic = false;
            Sfx.Stop(ref m_burn);
            Sfx.Play("GrukkDouse", transform);
            m_markOn = false;
            if (Doused != null) Doused(tower);
        }

        /// <summary>
        /// Like Douse, but it sets any state and timer and plays no sound and raises no event.
        /// </summary>
        public void Snuff(FuseState to, float timer)
        {
            Fuse.State = to;
            Fuse.Timer = timer;
            Sim.Panic = false;
            Sfx.Stop(ref m_burn);
            m_markOn = false;
        }

        public void SmokeHopper(float seconds) { m_hopperSmoke = seconds; }

        public void Tint(Color c)
        {
            if (m_empty != null) KitArt.AddTint(m_empty.gameObject, c);
            if (m_hopper != null) KitArt.AddTint(m_hopper.gameObject, c);
        }

        /// <summary>
        /// Only stores the values; Draw shows them, and Douse, Snuff or a blast turn the mark off.
        /// </summary>
        public void SetMark(bool on, Vector2 roomLocal, bool fast)
        {
            m_markOn = on;
            m_markPoint = roomLocal;
            m_markFast = fast;
        }

        // Freezes the cart and silences its loops.
        public void Stop()
        {
            m_stopped = true;
            Sfx.Stop(ref m_rumble);
            Sfx.Stop(ref m_burn);
        }

        // -- Simulation ---------------------------------------------------

        private void FixedUpdate()
        {
            if (!m_built || m_stopped) return;
            try
            {
                float dt = Time.fixedDeltaTime;

                // The cart moves first, so this tick's spark and knot points use its new position.
                if (Sim.Step(dt) && Halted != null) Halted();

                if (Fuse.State == FuseState.Lit)
                {
                    // A dousing tower puts the spark out before it burns on.
                    int hit = Boss != null ? Boss.TowerDousingAt(SparkPoint()) : -1;
                    if (hit >= 0) { Douse(hit); }
                    else if (Fuse.Step(dt))
                    {
                        // Handles the blast: Spent is set as in Snuff, but Fuse.Timer is left as
                        // it was.
                        Fuse.State = FuseState.Spent;
                        Sim.Panic = false;
                        Sfx.Stop(ref m_burn);
                        m_markOn = false;
                        if (Blasted != null) Blasted(Sim.S);
                    }
                }
                else Fuse.Step(dt);

                Place(false);
                FlankPush(dt);
                Rumble();
            }
            catch (System.Exception e) { Plugin.Ctx.Log.WarnOnce("grukk cart step", e); }
        }

        public Vector2 SparkPoint()
        {
            return RailLine.At(Sim.Behind(Fuse.SparkBack));
        }

        // Where knot i sits on the rail.
        public Vector2 KnotPoint(int i)
        {
            return RailLine.At(Sim.Behind(FuseSim.KnotBack(i)));
        }

        public Vector2 RearPoint()
        {
            return RailLine.At(Sim.Behind(Tuning.RearBack));
        }

        private void Place(bool force)
        {
            Vector2 tangent;
            Vector2 pos = RailLine.At(Sim.S, out tangent);
            // Dir flips the tangent, so forward always points the way the cart travels.
            Vector2 fwd = tangent * Sim.Dir;
            transform.position = KitRoom.World(Room, pos);

            float ang = Mathf.Atan2(fwd.y, fwd.x) * Mathf.Rad2Deg;
            if (m_ramPoint != null)
            {
                m_ramPoint.position = KitRoom.World(Room, pos + fwd * Tuning.RamAhead);
                m_ramPoint.rotation = Quaternion.Euler(0f, 0f, ang);
                if (m_ram != null)
                {
                    Collider rc = m_ram.GetComponent<Collider>();
                    // The ram collider is active only while the cart moves in a mode other than
                    // Braked or Halted and the boss allows it; it is changed only when the value
                    // differs.
                    bool live = Sim.Moving && Sim.Mode != CartMode.Braked
                        && Sim.Mode != CartMode.Halted
                        && (Boss == null || Boss.RamLive);
                    if (rc != null && rc.enabled != live) rc.enabled = live;
                }
            }
            if (m_avoidPoint != null)
                m_avoidPoint.position = KitRoom.World(Room, pos + fwd * Tuning.AvoidAhead);

            // Knot colliders are active only while the fuse is Fresh and the boss allows lighting,
            // so no knot hits arrive at other times.
            bool lightable = Fuse.State == FuseState.Fresh
                && Boss != null && Boss.KnotsLightable;
            for (int i = 0; i < 3; i++)
            {
                if (m_knots[i] == null) continue;
                m_knots[i].transform.position = KitRoom.World(Room, KnotPoint(i));
                BoxCollider c = m_knots[i].Collider;
                if (c != null && c.enabled != lightable) c.enabled = lightable;
            }
        }

        // Standing in the cart's way nudges the hero sideways, toward the
        // roomier side when standing dead centre.
        private void FlankPush(float dt)
        {
            Player hero = Util.Hero();
            if (hero == null || Boss == null || !Boss.Seated || Room == null)
            {
                m_push = 0f;
                return;
            }
            Vector2 tangent;
            Vector2 rp = RailLine.At(Sim.S, out tangent);
            // The tangent turned 90° counter-clockwise; lat below is the hero's signed side of the
            // rail.
            Vector2 normal = new Vector2(-tangent.y, tangent.x);
            Vector2 rel = KitRoom.Local(Room, hero.transform.position) - rp;
            float fwd = Vector2.Dot(rel, tangent) * Sim.Dir;
            float lat = Vector2.Dot(rel, normal);
            // A hero more than 18 px ahead is never pushed.
            bool onFlank = fwd > 18f;

            if (Mathf.Abs(fwd) < Tuning.FlankAlong && Mathf.Abs(lat) < Tuning.FlankAcross && !onFlank)
            {
                // Pushes away from the rail. Within 2 px of the centre line it compares edge room
                // 20 px to each side, and a tie goes to +normal.
                float sign = Mathf.Abs(lat) > 2f
                    ? Mathf.Sign(lat)
                    : (ArenaPoly.EdgeDist(rp + normal * 20f)
                        >= ArenaPoly.EdgeDist(rp - normal * 20f) ? 1f : -1f);
                // Builds up at FlankAccel per second to FlankMax and is applied every fixed step.
                m_push = Mathf.Min(Tuning.FlankMax, m_push + Tuning.FlankAccel * dt);
                PlayerMovement m = hero.GetComponent<PlayerMovement>();
                if (m != null) m.AddImpulse(normal * (sign * m_push));
            }
            else m_push = Mathf.Max(0f, m_push - 125f * dt);
        }

        private void Rumble()
        {
            bool moving = Sim.Moving;
            if (moving && m_rumble == null) m_rumble = Sfx.Loop("GrukkRumble", transform);
            else if (!moving && m_rumble != null) Sfx.Stop(ref m_rumble);
            // Pitch goes from 0.8 at rest to 1.2 at speed 70 and above; a speed of 35 gives 1.0.
            if (m_rumble != null) m_rumble.pitch = 0.8f
                + 0.4f * Mathf.Clamp01(Sim.V / 70f);
        }

        // -- Draw ---------------------------------------------------------

        private void LateUpdate()
        {
            if (!m_built || Room == null) return;
            // Resolves knots before drawing so the boss can react to the hit before this frame's
            // sprites are set.
            try { ResolveKnot(); Draw(); }
            catch (System.Exception e) { Plugin.Ctx.Log.WarnOnce("grukk cart draw", e); }
        }

        private void Draw()
        {
            // The empty sprite uses the seat point, 4 px below the centre line.
            Vector2 rp = RailLine.Seat(Sim.S);

            if (m_empty.gameObject.activeSelf != m_showEmpty)
                m_empty.gameObject.SetActive(m_showEmpty);
            if (m_showEmpty)
            {
                m_empty.transform.position = new Vector3(
                    Mathf.Round(Room.transform.position.x + rp.x),
                    Mathf.Round(Room.transform.position.y + rp.y),
                    m_empty.transform.position.z);
                float fs = EmptyFlipped ? -1f : 1f;
                if (m_empty.transform.localScale.x != fs)
                    m_empty.transform.localScale = new Vector3(fs, 1f, 1f);
                // Rolls while moving, stands still otherwise.
                exSpriteAnimClip clip = Sim.Moving
                    ? Templates.Body["GrukkEmptyRoll"] : Templates.Body["GrukkEmptyStop"];
                // Plays only when the clip changes, so the animation isn't restarted every frame.
                if (!m_emptyAnim.IsPlaying(clip.name)) m_emptyAnim.Play(clip);
            }

            // Sits in front of the empty sprite or the boss body by FrontOfCart.
            float z = (m_showEmpty ? m_empty.transform.position.z
                                   : (Boss != null ? Boss.BodyZ : 0f)) - Tuning.FrontOfCart;
            Vector2 hopper = RailLine.At(Sim.Behind(Tuning.HopperBack));
            Put(m_hopper.transform, hopper - new Vector2(0f, 4f), z);
            m_hopperSmoke = Mathf.Max(0f, m_hopperSmoke - Time.deltaTime);
            exSpriteAnimClip hc = m_hopperSmoke > 0f
                ? Templates.Body["GrukkHopperSmoke"] : Templates.Body["GrukkHopper"];
            if (!m_hopperAnim.IsPlaying(hc.name)) m_hopperAnim.Play(hc);

            bool spent = Fuse.State == FuseState.Spent;
            // Used as frame index 1 for the rope while steaming, and 0 otherwise.
            int steaming = Fuse.State == FuseState.Steaming ? 1 : 0;

            // The beaded rope; beads behind the spark show as burnt.
            float b = 19f;
            int[] ropeF = Templates.Env.Sheet.Frames("GrukkRope");
            for (int k = 0; k < m_rope.Count; k++, b += Tuning.RopeStep)
            {
                exSprite s = m_rope[k];
                bool show = !spent;
                if (s.gameObject.activeSelf != show) s.gameObject.SetActive(show);
                if (!show) continue;
                Put(s.transform, RailLine.At(Sim.Behind(b)), Tuning.ZRope);
                // Beads farther back than the spark are the ones it has passed. With the spark at
                // 30, a bead at 34 shows burnt and one at 26 does not.
                int f = Fuse.State == FuseState.Lit && b > Fuse.SparkBack
                    ? 2 : steaming;
                SetFrame(s, ropeF, f);
            }

            // The knots: fresh ones flicker, those the spark has passed are gone.
            m_knotClock += Time.deltaTime;
            int[] knotF = Templates.Env.Sheet.Frames("GrukkKnot");
            for (int i = 0; i < 3; i++)
            {
                exSprite s = m_knotSprites[i];
                float kb = FuseSim.KnotBack(i);
                // The 0.5 slack keeps the knot the spark was lit from visible, because SparkBack
                // starts exactly at that knot's distance.
                bool show = !spent && !(Fuse.State == FuseState.Lit
                    && kb > Fuse.SparkBack + 0.5f);
                if (s.gameObject.activeSelf != show) s.gameObject.SetActive(show);
                if (!show) continue;
                Put(s.transform, KnotPoint(i), z);
                // Fresh knots swap frames every 0.25 s, and the + i offset makes neighbouring
                // knots alternate.
                int f = Fuse.State == FuseState.Steaming ? 2
                    : Fuse.State == FuseState.Fresh
                        ? (int)(m_knotClock * 4f + i) % 2 : 0;
                SetFrame(s, knotF, f);
            }

            bool burning = Fuse.State == FuseState.Lit;
            if (m_spark.gameObject.activeSelf != burning)
                m_spark.gameObject.SetActive(burning);
            if (burning)
                Put(m_spark.transform, SparkPoint() + new Vector2(0f, 1f), z - 0.01f);
            bool sup = Fuse.State == FuseState.Steaming;
            if (m_steam.gameObject.activeSelf != sup)
                m_steam.gameObject.SetActive(sup);
            if (sup)
                Put(m_steam.transform, RailLine.At(Sim.Behind(FuseSim.KnotBack(1))), z - 0.01f);

            if (m_mark.gameObject.activeSelf != m_markOn)
                m_mark.gameObject.SetActive(m_markOn);
            if (m_markOn)
            {
                Put(m_mark.transform, m_markPoint, Tuning.ZMark);
                exSpriteAnimClip mc = m_markFast
                    ? Templates.MarkFast : Templates.Env["GrukkCrownMark"];
                if (!m_markAnim.IsPlaying(mc.name)) m_markAnim.Play(mc);
            }
        }

        private void Put(Transform t, Vector2 roomLocal, float z)
        {
            Vector3 o = Room.transform.position;
            t.position = new Vector3(Mathf.Round(o.x + roomLocal.x),
                                     Mathf.Round(o.y + roomLocal.y), z);
        }

        private static void SetFrame(exSprite s, int[] frames, int f)
        {
            // Skips frame indices outside the list and changes the sprite only when its index
            // differs.
            if (f < 0 || f >= frames.Length) return;
            if (s.index != frames[f]) s.SetSprite(s.atlas, frames[f], false);
        }

        private void OnDestroy()
        {
            Sfx.Stop(ref m_rumble);
            Sfx.Stop(ref m_burn);
        }
    }
}
