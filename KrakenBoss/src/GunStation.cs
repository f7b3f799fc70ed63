using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// The three deck nozzles, stock traps handed the boss's shot; the bot's aim and fire
    /// decisions solve the shot's roll against the drifting hero.
    internal sealed class GunStation
    {
        public readonly KitStation St;

        /// <summary>
        /// Added to the station's room-local position to give the pivot the solver and bot aim use.
        /// </summary>
        public Vector2 Seat = Layout.GunSideSeat;  // station-relative, room space
        public float Muzzle = Layout.GunSideMuzzle;  // what the ball spawns ahead of, room local
        /// The angle list the nozzle aims over: the bot's solve and the shot's fall must answer
        /// to what the stick can actually reach.
        public Vector2 Arc = new Vector2(-60f, 60f);

        private readonly HafgufaBoss m_boss;
        /// <summary>
        /// Set on fire and cleared when the ball spawns, so only a shot cut off before it spawned
        /// is refunded.
        /// </summary>
        private bool m_shotPending;
        private float m_bestAngle;

        public GunStation(HafgufaBoss boss, KitStation st)
        {
            m_boss = boss; St = st;
            var events = St.GetComponent<StationEvents>();
            if (events != null) events.Spawned = OnSpawned;
            St.Fired += OnFired;
        }

        private void OnFired(KitStation st) => m_shotPending = true;

        /// A suspend during winding-up spends the cooldown without a shot: refund it.
        public void RefundIfWindingUp()
        {
            // As with the capstan: only a wind-up still in "Action" lost its shot.
            if (m_shotPending && St.States != null && St.States.GetStateName() == "Action")
            {
                St.RefundCooldown();
                KitSelfTest.Note("gun " + St.name + " shot cut by a suspend: cooldown refunded");
            }
            m_shotPending = false;
        }

        private void OnSpawned(GameObject ball)
        {
            m_shotPending = false;
            var shot = ball.GetComponent<RollingShot>();
            // The ball gets the boss so its roll can follow the deck list; a ball with no
            // RollingShot is left as it is.
            if (shot != null) shot.Boss = m_boss;
        }

        /// The bot's aim: a point 60 units out along the best solved bearing.
        public Vector2? BotAim(Player hero)
        {
            Solve(hero);
            var a = m_bestAngle * Mathf.Deg2Rad;
            return (Vector2)St.transform.position + Seat + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 60f;
        }

        /// The hero is coverable and the barrel is within 2.6 degrees of the best bearing.
        public bool BotCanHit(Player hero) => Coverable(hero) && Mathf.Abs(Mathf.DeltaAngle(St.AimDegrees, m_bestAngle)) <= 2.6f;
        public bool BotShouldEnter(Player hero)
        {
            var bt = St.GetComponent<BotTrap>();
            if (bt == null) return false;
            // Called for its effect on the vanilla bot trap; its return value is ignored, and
            // Coverable decides entry.
            bt.CanTrapHitHero();
            return Coverable(hero);
        }

        /// The nozzle can see the hero and some bearing brings the shot within 10 of him.
        private bool Coverable(Player hero)
        {
            if (!St.VanillaCanHit) return false;
            var org = (Vector2)St.transform.position + new Vector2(0f, 6f);
            var h = (Vector2)hero.transform.position + new Vector2(0f, 8f);
            // 512 is the layer 9 bit; a blocked line of sight fails before any solve runs.
            if (!KitGeom.LineClear(org, h, 512)) return false;
            Solve(hero);
            return m_bestMiss <= 10f;
        }

        private float m_bestMiss = float.MaxValue; private int m_aimFrame = -1;
        private void Solve(Player hero)
        {
            // Cached once per frame so BotAim, BotCanHit and BotShouldEnter in the same frame
            // share one solve.
            if (m_aimFrame == Time.frameCount) return; m_aimFrame = Time.frameCount;
            var pivot = m_boss.RoomLocal(St.transform.position) + Seat;
            var body = m_boss.RoomLocal(hero.transform.position) + new Vector2(0f, 6f);
            var v = m_boss.DriftSpeedAt(hero);
            m_bestMiss = float.MaxValue;
            // Seeds with the direct bearing clamped to the arc, so a solve with no finite miss
            // still aims somewhere reachable.
            m_bestAngle = Mathf.Clamp(Mathf.Atan2(body.y - pivot.y, body.x - pivot.x) * Mathf.Rad2Deg, Arc.x, Arc.y);
            // Samples every 5 degrees inside the arc: -60..60 gives 25 angles, and 120..240 starts
            // at 120 and reaches 240.
            for (var a = Mathf.Ceil(Arc.x / 5f) * 5f; a <= Arc.y + 0.01f; a += 5f)
            {
                var miss = Miss(pivot, a, Muzzle, body, v, m_boss.Deck.L);
                if (miss < m_bestMiss) { m_bestMiss = miss; m_bestAngle = a; }
            }
        }

        /// How close the shot, flown at that angle until it slows or leaves the room, passes
        /// to the drifting hero.
        public static float Miss(Vector2 pivot, float angleDeg, float muzzle, Vector2 body, float v, float listL)
        {
            var a = angleDeg * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var p = pivot + dir * muzzle;
            var vel = dir * Tuning.ShotSpeed;
            var best = float.MaxValue;
            // Drag per 1/30 s step: exp(-1.1 / 30) ≈ 0.964, so speed falls about 3.6% each step.
            var dec = Mathf.Exp(-Tuning.ShotDrag * 0.033333335f);
            // Simulates up to 1.6 s at 30 steps a second, about 48 steps; the hero is assumed to
            // drift only horizontally at v.
            for (float t = 1f / 30f; t <= 1.6f; t += 1f / 30f)
            {
                vel *= dec;
                // The deck list pushes the ball sideways at ShotRoll * L units per second per
                // second; L of zero means a straight flight.
                vel.x += Tuning.ShotRoll * listL * (1f / 30f);
                p += vel * (1f / 30f);
                // The flight ends once the ball is below harmful speed or leaves the room box of x
                // ±88, y -67..54, and later positions are not scored.
                if (vel.magnitude < Tuning.ShotHarmlessBelow || Mathf.Abs(p.x) > Layout.DeckEdge || p.y < Layout.DeckBottom || p.y > 54f) break;
                var d = (p - (body + new Vector2(v * t, 0f))).magnitude;
                if (d < best) best = d;
            }
            return best;
        }
    }
}
