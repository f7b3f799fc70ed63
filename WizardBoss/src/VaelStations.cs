using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BossKit;

namespace WizardBoss {
	/// <summary>
	/// The fight's stations: braziers, the orrery and the gargoyles.
	/// Draws the orrery ring, G4's wake, stone flecks and the dust fall.
	/// </summary>
	internal sealed class VaelStations {
		readonly VaelBoss m_boss;

		public KitStation Orrery;

		static readonly HarmonyLib.AccessTools.FieldRef<BotTrap, bool> s_exitAfterAttack =
			HarmonyLib.AccessTools.FieldRefAccess<BotTrap, bool>("m_exitTrapAfterAttack");

		exSprite m_ring, m_moss;
		exSpriteAnimation m_mossAnim;
		exSprite m_g4Sprite;      // G4's own statue; turned off while it sleeps
		bool m_orreryLocked;
		bool m_orreryDark;
		float m_wakeDoneAt = -1f;

		public readonly KitStation[] Braziers = new KitStation[4];

		// The braziers keep two separate ledgers, and they must not interfere:
		// Pulse (the Cinder Pulse through a committed brazier) and KindleQueue
		// (a kindle pressed before the window opens).
		public readonly BossKit.KitStation[] Gargoyles = new BossKit.KitStation[4];
		exSprite m_flecks, m_dustFall;
		exSpriteAnimation m_dustFallAnim;
		readonly float[] m_scoreJitter = new float[4];
		float m_jitterAt = -1f;
		public readonly BossKit.StationRequest[] Pulse = new BossKit.StationRequest[4];
		public readonly BossKit.StationRequest[] KindleQueue = new BossKit.StationRequest[4];
		int m_claimBrazier = -1;
		float m_claimUntil = -1f;
		int m_staleClaim = -1;     // left without pressing: do not chase straight back
		int m_acceptedFrame = -1;  // accept one press per frame
		int m_pulsePressBrazier = -1;
		float m_pulsePressAt = -10f;
		int m_flareBrazier = -1;   // a lit cup burns while the Pulse travels
		float m_flareUntil = -10f;
		readonly System.Random m_rng = new System.Random();
		readonly float[] m_lastReachable = new float[4];
		public bool PulseUsed;
		bool m_dusted;
		float m_dustOnAt = -10f;
		float m_dustFallUntil = -1f;
		public static float ImmuneUntil = -1f;

		float Now { get { return m_boss.UnpausedTime; } }

		public VaelStations(VaelBoss boss) {
			m_boss = boss;
			// Each run starts clean.
			ImmuneUntil = -1f;
		}

		static readonly UnityEngine.Color OrreryDark = new UnityEngine.Color(0.12f, 0.12f, 0.2f, 0.5f);
		public void Spawn(Room room) {
			for (int i = 0; i < 4; i++) {
				// Copies the loop index so each lambda keeps its own brazier number; the loop
				// variable itself is shared across iterations and would read 4 by the time the
				// callbacks run.
				int ci = i;
				var trapStation = m_boss.SpawnStation(Templates.Brazier, Geo.Braziers[i], new StationSpec {
					Kind = "Brazier" + Geo.CircleNames[i],
					BlockerLocal = Geo.BrazierBlocker,
					DrawnSeatLocal = Geo.BrazierSeat,
					ActionCentreLocal = Geo.BrazierSeat,
					ApplyBossDamage = false,
					CanHit = (s, h) => BrazierCanHit(ci, h),
					ShouldEnter = (s, h) => BrazierShouldEnter(ci, h),
					ShouldExit = (s, h) => BrazierShouldExit(ci),
				});
				trapStation.Fired += s => OnBrazier(ci, s);
				Braziers[i] = trapStation;
				Pulse[i] = new StationRequest(trapStation, 0.4f);
				KindleQueue[i] = new StationRequest(trapStation, 0.4f);
			}
			Orrery = m_boss.SpawnStation(Templates.Orrery, Geo.Orrery, new StationSpec {
				Kind = "Orrery",
				// Only humans may ride the orrery.
				HumanOnly = true,
				BlockerLocal = Geo.OrreryBlocker,
				DrawnSeatLocal = Geo.OrrerySeat,
				ActionCentreLocal = Geo.OrrerySeat,
				ApplyBossDamage = false,
			});
			Vector3 c = KitRoom.World(room, Geo.Orrery);
			m_ring = KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelOrreryRingBrass", 3,
				c, exPlane.Anchor.BotCenter, true);

			// G1-G4 statues. G4 keeps its own sprite and a mossy overlay.
			for (int i = 0; i < 4; i++) {
				int gi = i;
				bool right = Geo.GargoyleFacesRight[i];
				Vector2 rg = Geo.GargoyleRange[i];
				float mid = (rg.x + rg.y) * 0.5f;
				var station = m_boss.SpawnStation(
					right ? Templates.GargoyleR : Templates.GargoyleL,
					Geo.Gargoyles[i],
					new StationSpec {
						Kind = "Gargoyle" + (i + 1),
						DrawnSeatLocal = right ? Geo.MouthRight : Geo.MouthLeft,
						AimInitial = mid,
						// G4 sleeps until the boss wakes it.
						WakePhase = i == Geo.DormantGargoyle ? 2 : 1,
						WakeByBoss = i == Geo.DormantGargoyle,
						ApplyBossDamage = true,
						CanHit = (s, h) => GargoyleCanHit(gi, s, h),
						ShouldEnter = (s, h) => GargoyleShouldEnter(gi, s, h),
						ShouldExit = (s, h) => GargoyleShouldExit(gi, s, h),
					});
				StationTemplates.SetAim(station.gameObject, mid, true, null, rg, 7.5f);
				Gargoyles[i] = station;
				m_lastReachable[i] = Now;
			}
			var g4 = Gargoyles[Geo.DormantGargoyle];
			m_g4Sprite = g4.GetComponent<exSprite>();
			Vector3 lc = KitRoom.World(room, Geo.Gargoyles[Geo.DormantGargoyle]);
			m_moss = KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelGargoyleL_greyedOut", 0,
				lc, exPlane.Anchor.BotCenter, true);
			m_mossAnim = KitArt.Animate(m_moss, new[] { EnvArt.GargoyleWakeL });

			Vector3 off = KitRoom.World(room, CircleFx.OffScreen);
			m_flecks = KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelStoneFlecks", 0,
				off, exPlane.Anchor.BotCenter, true);
			KitArt.Animate(m_flecks, null, EnvArt.StoneFlecks, true);
			m_flecks.enabled = false;
			m_dustFall = KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelDustFall", 0,
				off, exPlane.Anchor.BotCenter, true);
			m_dustFallAnim = KitArt.Animate(m_dustFall, new[] { EnvArt.DustFall });
			m_dustFall.enabled = false;
		}

		// --- Behaviour seams -------------------------------------------------

		public bool Kindlable(int i) {
			return m_boss.KindleWindowHeld && m_boss.Circles[i].State == CircleState.Dark;
		}

		public bool Committed(int i) {
			return m_boss.CastCircle == i && m_boss.CastCommitted;
		}

		/// <summary>A brazier is usable while its circle is kindlable, its cast is
		/// committed and the Pulse unused, or its Pulse is travelling.</summary>
		public bool Usable(int i) {
			return Kindlable(i) || (Committed(i) && !PulseUsed) || PulseFlaring(i);
		}

		/// <summary>The lit cup burns while the Cinder Pulse is still travelling
		/// from this brazier.</summary>
		public bool PulseFlaring(int i) {
			return m_flareBrazier == i && Now < m_flareUntil;
		}

		void OnBrazier(int i, KitStation s) {
			try {
				// A kindle is taken at most once per frame. Several braziers firing in the same
				// frame would otherwise each start or queue a kindle.
				if (Kindlable(i) && m_acceptedFrame != Time.frameCount && m_boss.Fighting) {
					// Before the window opens, a press is only queued. It is resolved later
					// through TryTakeKindle.
					if (!m_boss.KindleWindowOpen) {
						// Only one queued kindle at a time.
						if (!KindleQueued()) {
							m_acceptedFrame = Time.frameCount;
							KindleQueue[i].Press();
						} else {
							// A second early press is refused, and its cooldown is given back so
							// the rider can press again once the queue clears.
							s.RefundCooldown();
						}
						return;
					}
					m_acceptedFrame = Time.frameCount;
					var rider = s.Trap.GetInhabitingPlayerData();
					bool bot = rider != null && rider.IsBot;
					// Starting a kindle ends any bot claim and the stale mark, so the next
					// circle's brazier choice starts fresh.
					m_claimBrazier = -1;
					m_staleClaim = -1;
					m_boss.StartKindle(i, bot ? "bot" : "ghost", s);
					return;
				}
				// Only one Pulse press per brazier may be waiting. A pending request blocks
				// further presses until it is taken or dropped.
				if (Committed(i) && !PulseUsed && !Pulse[i].Pending) {
					Pulse[i].Press();
					m_pulsePressBrazier = i;
					m_pulsePressAt = Now;
					return;
				}
				// A fire that neither kindled nor pressed the Pulse costs nothing.
				s.RefundCooldown();
			} catch (Exception e) { Kit.Log.WarnOnce("vael brazier fired", e); }
		}

		bool KindleQueued() {
			for (int i = 0; i < 4; i++) {
				if (KindleQueue[i] != null && KindleQueue[i].Pending)
					return true;
			}
			return false;
		}

		/// <summary>Takes a queued kindle whose circle is still kindlable.</summary>
		public bool TryTakeKindle(out int circle, out BossKit.KitStation station, out string who) {
			circle = -1; station = null; who = null;
			for (int i = 0; i < 4; i++) {
				var req = KindleQueue[i];
				if (req == null || !req.Pending)
					continue;
				// A queued kindle whose circle is no longer dark, or whose window has closed, is
				// discarded rather than left pending.
				if (!Kindlable(i) || Braziers[i] == null) {
					req.Drop(true);
					continue;
				}
				if (req.TryTake()) {
					var r = Braziers[i].Trap != null ? Braziers[i].Trap.GetInhabitingPlayerData() : null;
					circle = i; station = Braziers[i];
					who = r != null && r.IsBot ? "bot" : "ghost";
					// Mirrors the direct path in OnBrazier, so a taken queued kindle also blocks
					// another press this frame and clears the claims.
					m_acceptedFrame = Time.frameCount;
					m_claimBrazier = -1;
					m_staleClaim = -1;
					return true;
				}
				// Busy: the request stays for the next try.
			}
			return false;
		}

		bool ClaimedByOther(int i) {
			return m_claimBrazier >= 0 && m_claimBrazier != i && Now < m_claimUntil;
		}

		/// <summary>Scores a brazier by the hero's distance from its circle and the
		/// awake gargoyles that can see the circle, with a small jitter.</summary>
		float BrazierScore(int i, Player hero) {
			Vector2 circle = Geo.Circles[i];
			float dist = (m_boss.RoomLocal(hero.transform.position) - circle).magnitude;
			float score = 0f;
			// The hero at 60 to 120 units from the circle earns a bonus, and closer than 35 a
			// penalty. For example, the hero at 80 units with two awake gargoyles seeing the
			// circle scores 25 + 15 + 15 = 55 plus jitter.
			if (dist >= 60f && dist <= 120f)
				score += 25f;
			if (dist < 35f)
				score -= 50f;
			for (int g = 0; g < 4; g++) {
				var gargoyle = Gargoyles[g];
				if (gargoyle == null || gargoyle.Dormant)
					continue;
				Vector2 mouth = Mouth(g);
				if ((mouth - circle).magnitude <= 87f
						&& KitGeom.LineClear(m_boss.World(mouth), m_boss.World(circle), 512))
					score += 15f;
			}
			// The jitter for all four braziers is redrawn at most once a second. Scores therefore
			// stay comparable across calls in the same second and do not flicker each frame. At 0
			// to 8 it can break near-ties but can never outweigh a single gargoyle bonus of 15.
			if (Now - m_jitterAt >= 1f) {
				m_jitterAt = Now;
				for (int j = 0; j < 4; j++)
					m_scoreJitter[j] = (float)m_rng.NextDouble() * 8f;
			}
			return score + m_scoreJitter[i];
		}

		/// <summary>Who goes to which brazier: on a kindlable circle, a bot that
		/// is not claimed elsewhere and finds no better free brazier; on a
		/// committed circle, anyone while it is empty.</summary>
		bool BrazierShouldEnter(int i, Player hero) {
			if (Kindlable(i)) {
				// A brazier held by a live claim elsewhere, or the one a bot just walked away
				// from, is not entered.
				if (ClaimedByOther(i) || i == m_staleClaim)
					return false;
				// A bot already inside another kindlable brazier holds it.
				for (int o = 0; o < 4; o++) {
					if (o != i && Kindlable(o) && BotInside(o))
						return false;
				}
				float best = BrazierScore(i, hero);
				for (int o = 0; o < 4; o++) {
					// Occupied braziers are not counted as better alternatives, since they cannot
					// be taken.
					if (o == i || !Kindlable(o) || Braziers[o].Occupant != null)
						continue;
					if (BrazierScore(o, hero) > best)
						return false;
				}
				return true;
			}
			return Committed(i) && !PulseUsed && Braziers[i].Occupant == null;
		}

		/// <summary>Whether the brazier may hit the hero: always on a kindlable
		/// circle, else only during the committed cast's channel.</summary>
		bool BrazierCanHit(int i, Player hero) {
			if (Kindlable(i))
				return true;
			// Outside the kindle case, a hit is only allowed while the committed cast is
			// channelling with at least half a second left, and before its Pulse is pressed or
			// spent.
			if (!Committed(i) || PulseUsed || Pulse[i].Pending
					|| !m_boss.InChannel || m_boss.ChannelTimeLeft < 0.5f)
				return false;
			var body = m_boss.LifeBody;
			if (body == null)
				return false;
			Vector2 c = m_boss.CastCentre;
			Vector2 bl = Geo.ToCircle(m_boss.RoomLocal(body.transform.position), c);
			// With the boss body almost on the cast centre its angle is meaningless, so no hit is
			// allowed.
			if (bl.magnitude <= 0.6f)
				return false;
			float ba = Geo.Angle(bl);
			var ratchet = m_boss.Breach;
			// The body counts as opposite when its bearing lies within 30 degrees of the breach
			// centre or of the next breach step. Each step is 30 degrees.
			bool opposite = Mathf.Abs(Geo.AngDiff(ba, ratchet.Centre)) <= 30f
				|| Mathf.Abs(Geo.AngDiff(ba, ratchet.Next * 30f)) <= 30f;
			Vector2 r = m_boss.RoomLocal(hero.transform.position);
			return opposite && (r - c).magnitude <= 40f;
		}

		bool BrazierShouldExit(int i) {
			if (!Usable(i))
				return true;
			// A bot on the brazier it let go of leaves unless its kindle is still queued there.
			if (m_staleClaim == i && Kindlable(i) && !KindleQueue[i].Pending)
				return true;
			return false;
		}

		Vector2 Mouth(int g) {
			return Geo.Gargoyles[g] + (Geo.GargoyleFacesRight[g] ? Geo.MouthRight : Geo.MouthLeft);
		}

		void UpdateDust(Player hero, float now) {
			bool on = false;
			try {
				on = hero != null && hero.GetStatusManager() != null
					&& hero.GetStatusManager().GetHasStatusWithClass("VaelStone");
			} catch (Exception e) { Kit.Log.WarnOnce("vael dust read", e); }
			if (on && !m_dusted) {
				m_dustOnAt = now;
				VaelCues.Play(VaelCues.DustOn, hero.transform);
				KitSelfTest.Note("dust on");
			} else if (!on && m_dusted) {
				// When the dust wears off, the hero is immune for 2.5 seconds and the dust-fall
				// animation plays once.
				ImmuneUntil = now + 2.5f;
				m_dustFallUntil = now + EnvArt.DustFall.length;
				if (m_dustFallAnim != null) m_dustFallAnim.Play(EnvArt.DustFall);
				VaelCues.Play(VaelCues.DustOff, hero != null ? hero.transform : null);
				KitSelfTest.Note("dust off");
			}
			m_dusted = on;
		}

		public bool HeroDusted { get { return m_dusted; } }

		/// <summary>True while the hero is immune after the dust wore off.</summary>
		public static bool Immune {
			get {
				var b = VaelBoss.Current;
				// Static so poison hooks can ask without an instance. It is false when no boss is
				// current.
				return b != null && b.UnpausedTime < ImmuneUntil;
			}
		}

		/// <summary>Whether a new poison on this status manager is refused:
		/// always during the immunity window, and while the hero is dusted
		/// unless the manager is not the hero's or already holds VaelStone.</summary>
		public static bool RefuseDust(PlayerStatusManager manager) {
			var b = VaelBoss.Current;
			if (b == null)
				return false;
			if (b.UnpausedTime < ImmuneUntil)
				return true;
			// Outside immunity, a poison is refused only on the hero's own manager while the hero
			// is dusted and the manager does not already hold VaelStone.
			if (manager == null || !b.HeroDusted())
				return false;
			var hero = Util.Hero();
			return hero != null && manager == hero.GetStatusManager()
				&& !manager.GetHasStatusWithClass("VaelStone");
		}

		public void Update(float dt) {
			float now = Now;
			bool fighting = m_boss.Fighting;
			var hero = Util.Hero();

			// The orrery is locked once the fight starts.
			if (Orrery != null && !m_orreryLocked && fighting) {
				m_orreryLocked = true;
				Orrery.SetSuspended(true);
				StationTemplates.SetEnterWhileDisabled(Orrery.gameObject, true);
			}

			for (int i = 0; i < 4; i++) {
				var station = Braziers[i];
				if (station == null)
					continue;
				// Pulse requests wait while the boss is not channelling. Queued kindles wait while
				// it is defensively blinking.
				Pulse[i].SetBossBusy(!m_boss.InChannel);
				KindleQueue[i].SetBossBusy(m_boss.DefensiveBlinking);

				if (!m_boss.Killed)
					station.SetSuspended(!Usable(i));
				// A queued or committed service must still resolve.
				if (Committed(i) || KindleQueue[i].Pending) {
					var trap = station.GetComponent<BotTrap>();
					if (trap != null) s_exitAfterAttack(trap) = false;
				}
			}

			// The claim expires, and a bot that let go is remembered until it
			// leaves the brazier.
			if (m_claimBrazier >= 0 && now > m_claimUntil) {
				m_staleClaim = m_claimBrazier;
				m_claimBrazier = -1;
			}
			// A new claim goes to the first kindlable brazier holding a bot and lasts 4 seconds.
			if (m_claimBrazier < 0)
				for (int i = 0; i < 4; i++)
					if (i != m_staleClaim && Kindlable(i) && BotInside(i)) {
						m_claimBrazier = i;
						m_claimUntil = now + 4f;
						break;
					}
			// The stale mark clears once its brazier is empty.
			if (m_staleClaim >= 0
					&& (Braziers[m_staleClaim] == null || !Braziers[m_staleClaim].Trap.GetInhabited()))
				m_staleClaim = -1;

			UpdateDust(hero, now);
		}

		public void Draw(Ratchet breach, bool channel) {
			float now = Now;
			if (m_ring != null) {
				// The human riding the orrery tints the ring.
				var rider = OrreryRider;
				// Frame 3 is shown whenever there is no active breach during a channel.
				int frame = channel && breach.Active ? breach.Next : 3;
				string tag = rider != null ? "VaelOrreryRing" : "VaelOrreryRingBrass";
				m_ring.SetSprite(EnvArt.Env.Atlas, EnvArt.EnvFrame(tag, frame), false);
				Color vessel = Color.white;
				if (rider != null && rider.Setup != null) {
					vessel = rider.Setup.m_colour;
					vessel.a = 1f;
				}
				if (m_orreryDark)
					vessel = new Color(vessel.r * 0.35f, vessel.g * 0.35f, vessel.b * 0.45f, 1f);
				if (m_ring.color != vessel) m_ring.color = vessel;
				if (!m_ring.enabled) m_ring.enabled = true;
			}

			var g = Gargoyles[Geo.DormantGargoyle];
			if (g != null) {
				// The wake finishes once the moss slide has played.
				if (m_wakeDoneAt > 0f && now >= m_wakeDoneAt) {
					// A negative value marks the wake as finished, so the timer test above never
					// fires again.
					m_wakeDoneAt = -2f;
					FinishWake();
				}
				bool dormant = g.Dormant;
				if (m_g4Sprite != null && m_g4Sprite.enabled == dormant)
					m_g4Sprite.enabled = !dormant;
				if (m_moss != null && m_moss.enabled != dormant)
					m_moss.enabled = dormant;
			}

			var hero = Util.Hero();
			if (hero != null) {
				Vector3 hp = hero.transform.position;
				// Pixel-snapped to the hero, one unit lower.
				Vector3 pos = new Vector3(Mathf.Round(hp.x), Mathf.Round(hp.y) - 1f, 0f);
				Vector3 off = m_boss.World(CircleFx.OffScreen);
				if (m_flecks != null) {
					Vector3 w = m_dusted ? pos : off;
					m_flecks.transform.position = new Vector3(w.x, w.y, m_flecks.transform.position.z);
					if (m_flecks.enabled != m_dusted) m_flecks.enabled = m_dusted;
				}
				if (m_dustFall != null) {
					bool fall = now < m_dustFallUntil;
					Vector3 w = fall ? pos : off;
					m_dustFall.transform.position = new Vector3(w.x, w.y, m_dustFall.transform.position.z);
					if (m_dustFall.enabled != fall) m_dustFall.enabled = fall;
				}
			}
		}

		/// <summary>A bot enters a gargoyle while the hero is in reach and is
		/// clean, or will be within a second.</summary>
		bool GargoyleShouldEnter(int g, KitStation s, Player hero) {
			var trap = s.GetComponent<BotTrap>();
			if (trap == null)
				return false;
			trap.CanTrapHitHero();
			if (!InReach(g, s, hero))
				return false;
			m_lastReachable[g] = Now;
			if (HeroClean())
				return true;
			// While dusted, the hero is clean 4 seconds after the dust came on. For example, dust
			// at t=10 makes bots enter from t=13. Otherwise the hero is clean when immunity ends.
			float rel = m_dusted ? m_dustOnAt + 1.5f + 2.5f
				: ImmuneUntil;
			return rel - Now <= 1f;
		}

		/// <summary>Bots do not chase an unattainable hero: out of reach for
		/// 2.5 seconds releases the gargoyle.</summary>
		bool GargoyleShouldExit(int g, KitStation s, Player hero) {
			if (InReach(g, s, hero)) {
				m_lastReachable[g] = Now;
				return false;
			}
			// Leaving waits until the hero has been out of reach for more than 2.5 seconds. Each
			// in-reach check resets the timer.
			return Now - m_lastReachable[g] > 2.5f;
		}

		bool GargoyleCanHit(int g, KitStation s, Player hero) {
			if (!InReach(g, s, hero) || !HeroClean())
				return false;
			// During a channel only a hero near the cast centre may be hit.
			if (m_boss.InChannel)
				return (m_boss.RoomLocal(hero.transform.position) - m_boss.CastCentre).magnitude <= 70f;
			return true;
		}

		bool HeroClean() {
			return !m_dusted && Now >= ImmuneUntil;
		}

		/// <summary>Vanilla can hit, line of sight within reach, and inside the
		/// gargoyle's aim range widened by 10 degrees.</summary>
		bool InReach(int g, KitStation s, Player hero) {
			return s.VanillaCanHit && HeroInSight(g, hero, 87f)
				&& InArc(g, hero);
		}

		/// <summary>Line of sight from the gargoyle's own mouth (hero centre biased up).</summary>
		bool HeroInSight(int g, Player hero, float range) {
			Vector2 mouth = Mouth(g);
			// Aim is 8 units above the hero's position. InArc uses the same offset so sight and
			// arc agree.
			Vector2 target = m_boss.RoomLocal(hero.transform.position) + new Vector2(0f, 8f);
			if ((target - mouth).magnitude > range)
				return false;
			return KitGeom.LineClear(m_boss.World(mouth), m_boss.World(target), 512);
		}

		bool InArc(int g, Player hero) {
			Vector2 rg = Geo.GargoyleRange[g];
			Vector2 bearing = m_boss.RoomLocal(hero.transform.position) + new Vector2(0f, 8f) - Mouth(g);
			float ang = Mathf.Atan2(bearing.y, bearing.x) * Mathf.Rad2Deg;
			float mid = (rg.x + rg.y) * 0.5f;
			// The arc is the aim range widened by 10 degrees on each side. For a range of -30 to
			// 30, the middle is 0 and the hero may be up to 40 degrees off.
			float half = (rg.y - rg.x) * 0.5f + 10f;
			return Mathf.Abs(Geo.AngDiff(ang, mid)) <= half;
		}

		// --- Pulse and Kindle ----------------------------------------------

		public bool TryTakePulse(int circle) {
			if (circle < 0 || circle > 3 || PulseUsed || Pulse[circle] == null)
				return false;
			if (Pulse[circle].TryTake()) {
				PulseUsed = true;
				// The cup stays lit for the brazier's action time.
				m_flareBrazier = circle;
				// The flare runs from the press time when this brazier was the last pressed, so a
				// delayed take does not lengthen it.
				m_flareUntil = (m_pulsePressBrazier == circle ? m_pulsePressAt : Now)
					+ EnvArt.BrazierActionTime;
				return true;
			}
			return false;
		}

		public void ResetCast() {
			PulseUsed = false;
			for (int i = 0; i < 4; i++) {
				// Any pending Pulse is dropped so a new cast starts with no press carried over.
				if (Pulse[i] != null) Pulse[i].Drop(true);
			}
		}

		bool BotInside(int i) {
			var s = Braziers[i];
			if (s == null || s.Trap == null || !s.Trap.GetInhabited())
				return false;
			var r = s.Trap.GetInhabitingPlayerData();
			return r != null && r.IsBot;
		}

		/// <summary>Forgets the current brazier claim.</summary>
		public void ClearClaim() {
			m_claimBrazier = -1;
		}

		/// <summary>The human standing on the Orrery, if any.</summary>
		public PlayerData OrreryRider {
			get {
				if (Orrery == null || Orrery.Trap == null || !Orrery.Trap.GetInhabited())
					return null;
				var r = Orrery.Trap.GetInhabitingPlayerData();
				return r != null && !r.IsBot ? r : null;
			}
		}

		/// <summary>Darkens or restores the orrery with KitArt's tint.</summary>
		public void SetOrreryDark(bool dark) {
			if (Orrery == null || m_orreryDark == dark)
				return;
			m_orreryDark = dark;
			try {
				if (dark) KitArt.AddTint(Orrery.gameObject, OrreryDark);
				else KitArt.RemoveTint(Orrery.gameObject, OrreryDark);
			} catch (Exception e) { Kit.Log.WarnOnce("vael orrery dark", e); }
		}

		/// <summary>The moss slides off G4's face before it wakes.</summary>
		public void WakeG4() {
			var g = Gargoyles[Geo.DormantGargoyle];
			if (g == null || !g.Dormant || m_wakeDoneAt > 0f)
				return;
			// The moss animation is given 0.75 seconds before Draw finishes the wake.
			m_wakeDoneAt = Now + 0.75f;
			m_mossAnim.Play(EnvArt.GargoyleWakeL);
			VaelCues.Play(VaelCues.GargoyleWake, g.transform);
		}

		void FinishWake() {
			var g = Gargoyles[Geo.DormantGargoyle];
			if (g != null) {
				g.SetDormant(false);
				BossKit.KitSelfTest.Note("G4 awake");
			}
		}
	}
}
