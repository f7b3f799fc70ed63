/*
 * The head runs as a state machine (Down, Heave, Up, Roar, Dive, Resting, Dead) that Step advances
 * each frame, with the state timer reset on each change. When not riding, it rises only through
 * OnRailUnder while Down. It stays up until its side is no longer under after a minimum time, or
 * until a cap set by phase. It then dives, glides under the hull on a separate sprite while
 * Resting, and returns to Down. While riding, it rises at the low side after a wait, is lidded
 * while its side is not under, and dives when the list leaves its side. A health filter and the
 * hit-zone collider both open only while Up.
 */
using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// <summary>
    /// The head: it rises at the rail beside the hero, bites while up, dives, and
    /// glides under the hull while resting. Its hit zone is live only while it is up.
    /// The body sprite is mirrored to face the ship from either side.
    /// </summary>
    internal sealed class HeadController
    {
        private readonly HafgufaBoss m_boss;
        public readonly KitBody Body;
        private readonly Health m_health;

        private readonly exSprite m_sprite;
        private readonly Collider m_hitZone;
        /// <summary>
        /// A separate sprite parented to the room, shown only while Resting.
        /// </summary>
        private readonly exSprite m_glide;

        /// <summary>
        /// The head's height in ship-local units, clamped to HeadYMin..HeadYMax on every rise.
        /// </summary>
        private float m_y;
        /// <summary>
        /// The time spent in the current state; Step adds dt before the switch, and each transition
        /// sets it to zero.
        /// </summary>
        private float m_timer;
        /// <summary>
        /// The countdown to the next bite attempt; it is set to 0.5 whenever the head becomes Up.
        /// </summary>
        private float m_biteTimer;
        /// <summary>
        /// The time spent Down; the riding rise waits on it, and it is reset when a dive or rest
        /// ends.
        /// </summary>
        private float m_downTimer;
        private bool m_ride;
        /// <summary>
        /// Up resumes biting after the roar; any other value sends the head into a dive.
        /// </summary>
        private HeadState m_afterRoar;
        /// <summary>
        /// Makes the next heave roar and dive instead of going Up, and makes that dive end in Down
        /// rather than Resting.
        /// </summary>
        private bool m_intro;
        private float m_glideY;

        public HeadState State { get; private set; }
        public int Side { get; private set; }
        public bool Lidded { get; private set; }
        public bool EyeOpen { get { return State == HeadState.Up && !Lidded; } }

        /// <summary>
        /// Whether the body is open to a hero hit: rising or up, and while riding,
        /// only with the eye open.
        /// </summary>
        public bool OpeningLive
        {
            get
            {
                // Unlike the filter and the hit zone, which need Up, this also counts Heave as
                // open.
                if (State != HeadState.Up && State != HeadState.Heave)
                {
                    return false;
                }
                return !m_ride || EyeOpen;
            }
        }

        /// <summary>
        /// A dive while not riding already counts as resting.
        /// </summary>
        public bool Resting { get { return State == HeadState.Resting || (State == HeadState.Dive && !m_ride); } }
        public bool Riding { get { return m_ride; } }

        public HeadController(HafgufaBoss boss, KitBody body, Room room)
        {
            m_boss = boss;
            Body = body;
            m_sprite = body.GetComponent<exSprite>();
            Transform hz = body.transform.Find("HitZone");
            // A missing HitZone leaves m_hitZone null; ApplyVisibility then skips the collider,
            // and only the filter gates hits.
            m_hitZone = hz != null ? hz.GetComponent<Collider>() : null;
            if (m_hitZone == null)
            {
                Plugin.Ctx.Log.Warn("The head has no HitZone collider; hits rely on the armour filter only");
            }
            m_health = body.Health;
            // Registered once here and removed by ReleaseFilter, which Die calls.
            KitHealth.SetFilter(m_health, Filter);

            m_glide = KitArt.CreateSprite(room.transform, Templates.Body.Sheet, "HafgufaHead_Glide", 0,
                boss.World(Layout.HeadIntroPivot), exPlane.Anchor.BotCenter);
            m_glide.gameObject.name = "HafgufaGlide";
            m_glide.offset = new Vector2(0f, -1f);
            KitArt.Animate(m_glide, null, Templates.Body["HafgufaHead_Glide"]);
            SetZ(m_glide.transform, Layout.GlideZ);

            // Starts Down on the port side at the intro height, hidden until a rise.
            Side = -1;
            m_y = Layout.HeadIntroPivot.y;
            State = HeadState.Down;
            ApplyVisibility();
        }

        private static void SetZ(Transform t, float z)
        {
            Vector3 p = t.position;
            t.position = new Vector3(p.x, p.y, z);
        }

        /// <summary>Hits count only while the head is up; lidded, a third.</summary>
        private HitVerdict Filter(Health h, DamageInfo info, bool hitFriendly)
        {
            // Heave, Roar, Dive and Resting all cancel the hit, as does a dead body.
            if (State != HeadState.Up || !Body.Alive)
            {
                return HitVerdict.Cancel;
            }
            if (Lidded)
            {
                // Divides the amount in place on the DamageInfo, so the reduced value is what the
                // hit carries on with.
                info.m_amount /= Tuning.LiddedDamageDivisor;
            }
            return HitVerdict.Allow;
        }

        public void ReleaseFilter()
        {
            if (m_health != null)
            {
                KitHealth.ClearFilter(m_health);
            }
        }

        /// <summary>Head-local position with the body's mirror applied: the boss's x = pivot.x - local.x * side.</summary>
        public Vector2 Pivot { get { return new Vector2(Layout.RailLine * Side, m_y); } }
        /// <summary>
        /// The offset's x is mirrored toward the ship: at starboard x = 91 - 2.5 = 88.5, at port
        /// -91 + 2.5 = -88.5, and y = m_y + 33.5.
        /// </summary>
        public Vector2 Eye { get { return Pivot + new Vector2(-Side * Layout.EyeOffset.x, Layout.EyeOffset.y); } }
        public Vector2 BotAim { get { return Pivot + new Vector2(-Side * Layout.HeadBotAim.x, Layout.HeadBotAim.y); } }

        /// <summary>The head lies over that side.</summary>
        public bool Covers(int side)
        {
            // True only while the body is alive and the head is heaving, up or roaring at that
            // side.
            return Side == side && Body.Alive
                && (State == HeadState.Heave || State == HeadState.Up || State == HeadState.Roar);
        }

        public bool Shown
        {
            get
            {
                // Down and Resting hide the body sprite; Dead stays shown until ApplyVisibility
                // stops updating after the death clip.
                return State == HeadState.Heave || State == HeadState.Up || State == HeadState.Roar
                    || State == HeadState.Dive || State == HeadState.Dead;
            }
        }

        public void SetRide(bool ride)
        {
            m_ride = ride;
        }

        /// <summary>A side rail under water: the head rises there to meet the hero.</summary>
        public void OnRailUnder(int side, float heroY)
        {
            // Ignored while riding, since riding rises come from Step's Down branch instead.
            if (m_ride || State != HeadState.Down || !Body.Alive)
            {
                return;
            }
            Surface(side, heroY);
        }

        /// <summary>The common rise at a side and a height, facing the ship.</summary>
        private void Surface(int side, float y)
        {
            Side = side;
            m_y = Mathf.Clamp(y, Tuning.HeadYMin, Tuning.HeadYMax);
            Place();
            // Faces inboard: -side points from the rail toward the ship.
            Body.Brain.Face(new Vector2(-side, 0f));
            Lidded = false;
            Fx.SetIdle(Body, Templates.Body["HafgufaHead_Exposed"]);
            State = HeadState.Heave;
            m_timer = 0f;
            ApplyVisibility();
            Body.PlayStatus(Templates.Body["HafgufaHead_Heave"]);
            KitSelfTest.Note("head heaves at " + (side > 0 ? "starboard" : "port")
                + " y " + Mathf.RoundToInt(m_y));
        }

        private void Place()
        {
            Vector3 at = m_boss.World(Pivot);
            Transform t = Body.transform;
            t.position = new Vector3(at.x, at.y, t.position.z);
        }

        /// <summary>The intro: the head surfaces on the port side, roars and dives back.</summary>
        public void IntroSurface()
        {
            // The intro always rises on port at the intro pivot's height, -20, which is then
            // clamped like any rise.
            Surface(-1, Layout.HeadIntroPivot.y);
            m_intro = true;
        }

        public void Roar(HeadState after)
        {
            if (!Body.Alive)
            {
                return;
            }
            // No state check here; resetting m_timer lets Step compare it against the roar clip
            // length.
            State = HeadState.Roar;
            m_afterRoar = after;
            m_timer = 0f;
            ApplyVisibility();
            Body.Brain.Stop();
            Body.PlayStatus(Templates.Body["HafgufaHead_Roar"]);
        }

        public void Dive()
        {
            // Ignored when already down, resting or diving; that is why the roar's dive branch
            // first sets Up.
            if (!Body.Alive || State == HeadState.Down || State == HeadState.Resting || State == HeadState.Dive)
            {
                return;
            }
            State = HeadState.Dive;
            m_timer = 0f;
            Body.Brain.Stop();
            ApplyVisibility();
            Body.PlayStatus(Templates.Body["HafgufaHead_Dive"]);
        }

        public void Die()
        {
            State = HeadState.Dead;
            m_timer = 0f;
            // Once State is Dead, ApplyVisibility turns the hit zone off because the state is no
            // longer Up.
            ReleaseFilter();
            ApplyVisibility();
        }

        public void Step(float dt, Vector2 hero, bool someoneNear)
        {
            // Catches a body killed elsewhere; Die runs once because the state then stays Dead.
            if (!Body.Alive && State != HeadState.Dead)
            {
                Die();
            }
            m_timer += dt;

            switch (State)
            {
                case HeadState.Down:
                    m_downTimer += dt;
                    // riding: rise at the low side after a short wait
                    if (m_ride && m_downTimer >= Tuning.RideMinDown)
                    {
                        // A LowSide of 0 means the ship is level, so the riding head stays down
                        // until it lists.
                        int low = m_boss.Deck.LowSide;
                        if (low != 0)
                        {
                            Surface(low, hero.y);
                        }
                    }
                    break;

                case HeadState.Heave:
                    if (m_timer >= Tuning.HeaveClip && m_intro)
                    {
                        // the intro: roar, then dive back
                        Roar(HeadState.Dive);
                    }
                    else if (m_timer >= Tuning.HeaveClip)
                    {
                        State = HeadState.Up;
                        m_timer = 0f;
                        // The first bite attempt comes half a second after the head is fully up.
                        m_biteTimer = 0.5f;
                        ApplyVisibility();
                    }
                    break;

                case HeadState.Up:
                    StepUp(dt, hero, someoneNear);
                    break;

                case HeadState.Roar:
                    if (m_timer >= Templates.Body.Length("HafgufaHead_Roar"))
                    {
                        if (m_afterRoar == HeadState.Up)
                        {
                            State = HeadState.Up;
                            m_timer = 0f;
                            m_biteTimer = 0.5f;
                            ApplyVisibility();
                        }
                        else
                        {
                            State = HeadState.Up; // Dive() needs a live state
                            Dive();
                        }
                    }
                    break;

                case HeadState.Dive:
                    if (m_timer >= Templates.Body.Length("HafgufaHead_Dive"))
                    {
                        m_timer = 0f;
                        m_downTimer = 0f;
                        // Riding or the intro go straight back to Down; otherwise the head rests
                        // and the glide starts from its last height.
                        if (m_ride || m_intro)
                        {
                            m_intro = false;
                            State = HeadState.Down;
                        }
                        else
                        {
                            State = HeadState.Resting;
                            m_glideY = m_y;
                        }
                        Body.EndAction();
                        ApplyVisibility();
                    }
                    break;

                case HeadState.Resting:
                    // The glide follows the current low side, or the side it dove at while the
                    // ship is level.
                    int side = m_boss.Deck.LowSide != 0 ? m_boss.Deck.LowSide : Side;
                    // The glide closes on the hero's clamped height at 15 units per second; a
                    // 30-unit gap takes 2 seconds.
                    m_glideY = Mathf.MoveTowards(m_glideY,
                        Mathf.Clamp(hero.y, Tuning.HeadYMin, Tuning.HeadYMax), 15f * dt);
                    PlaceGlide(side);
                    // After RestTime the head is Down again, and a later OnRailUnder can raise it.
                    if (m_timer >= Tuning.RestTime)
                    {
                        State = HeadState.Down;
                        m_timer = 0f;
                        m_downTimer = 0f;
                        ApplyVisibility();
                    }
                    break;

                case HeadState.Dead:
                    if (m_timer >= Templates.Body.Length("HafgufaHead_Death"))
                    {
                        Fx.Show(m_sprite, false);
                    }
                    break;
            }

            // Called every step, so sprites and the hit zone follow any state change, including
            // ones from branches that did not call it.
            ApplyVisibility();
        }

        private void StepUp(float dt, Vector2 hero, bool someoneNear)
        {
            bool under = m_boss.Deck.IsUnder(Side);

            if (m_ride)
            {
                // Lidded whenever its own side is not under; this picks both the idle clip and the
                // bite type.
                Lidded = !under;
                Fx.SetIdle(Body, Templates.Body[Lidded ? "HafgufaHead_Lidded" : "HafgufaHead_Exposed"]);

                // tracks the hero's height only while attacking
                if (Body.Player.GetState() == Player.ePlayerState.Attacking)
                {
                    m_y = Mathf.MoveTowards(m_y, Mathf.Clamp(hero.y, Tuning.HeadYMin, Tuning.HeadYMax),
                        Tuning.RideSpeed * dt);
                    Place();
                }

                // the head goes away when the ship no longer lists to its side
                int low = m_boss.Deck.LowSide;
                // Also dives when the ship is level (LowSide 0), but only after RideMinUp.
                if (m_timer >= Tuning.RideMinUp && low != Side)
                {
                    Dive();
                    return;
                }
            }
            else
            {
                Lidded = false;
                // The phase is clamped to 1..3 before indexing the cap table.
                float upMax = Tuning.UpMax[Mathf.Clamp(m_boss.Phase, 1, 3)];
                // Dives when the side has cleared after UpMin, or at the phase cap even while the
                // side is still under.
                if ((m_timer >= Tuning.UpMin && !under) || m_timer >= upMax)
                {
                    Dive();
                    return;
                }
            }

            m_biteTimer -= dt;
            // Bites when the countdown has expired and the body is not already attacking; a lidded
            // head bites only when someone is near.
            if (m_biteTimer <= 0f && Body.Player.GetState() != Player.ePlayerState.Attacking && (!Lidded || someoneNear))
            {
                Body.Brain.Face(new Vector2(-Side, 0f));
                // Attack 1 while lidded, 0 when open; the countdown resets only on an accepted
                // request, so a refused one is retried the next step.
                if (Body.Brain.RequestAttack(Lidded ? 1 : 0))
                {
                    m_biteTimer = Tuning.BiteEvery;
                }
            }
        }

        /// <summary>The glide sprite faces either side by flipping its scale.</summary>
        private void PlaceGlide(int side)
        {
            Vector3 at = m_boss.World(new Vector2(Layout.RailLine * side, m_glideY));
            m_glide.transform.position = new Vector3(at.x, at.y, Layout.GlideZ);
            Vector3 s = m_glide.transform.localScale;
            // The x scale is -1 at starboard and 1 at port, while y and z keep their values.
            m_glide.transform.localScale = new Vector3(side > 0 ? -1f : 1f, s.y, s.z);
        }

        public void ApplyVisibility()
        {
            // After the death clip has run, this no longer touches the body sprite, leaving it as
            // Step's Dead branch set it, hidden.
            if (State != HeadState.Dead || m_timer < Templates.Body.Length("HafgufaHead_Death"))
            {
                Fx.Show(m_sprite, Shown);
            }
            if (m_hitZone != null)
            {
                bool live = State == HeadState.Up && Body.Alive; // open only
                if (m_hitZone.enabled != live)
                {
                    m_hitZone.enabled = live;
                }
            }
            Fx.Show(m_glide, State == HeadState.Resting);
        }
    }

    /// <summary>Base brain — the body needs none of its own.</summary>
    public sealed class KrakenBrain : KitBrain { }
}
