using BossKit;
using UnityEngine;

namespace KrakenBoss
{
    /// The four capstans, each a vanilla plunger hull whose real state machine does the winding, with ours
    /// grafted on - HafgufaExample's ArmStation shape, including the refund when a suspend cuts
    /// the turn short.
    internal sealed class CapstanStation
    {
        public readonly KitStation St;
        public readonly int Index;
        public readonly ArmVisual Coil;

        /// <summary>
        /// -1 while no coil is seated; Job and OwnCoilOn then skip the coil checks and treat the
        /// nextHold coil term as zero.
        /// </summary>
        public int CoilCleat = -1;

        private readonly HafgufaBoss m_boss;
        /// <summary>
        /// Seconds a bot has sat on the station with no Job; reset to zero whenever a job appears
        /// or a non-bot holds the station.
        /// </summary>
        private float m_noJob;
        private bool m_turnPending, m_turnByBot;

        public CapstanStation(HafgufaBoss boss, KitStation st, int index, Room room)
        {
            m_boss = boss; St = st; Index = index;
            Fx.SetAngleList(St.Trap, Layout.BearingList(index, bowAwake: false));
            var events = St.GetComponent<StationEvents>();
            if (events != null) events.Belay = OnBelay;
            St.Fired += OnFired;
            Coil = new ArmVisual(boss, room, "HafgufaCapstanCoil" + index);
        }

        /// <summary>
        /// Records who pulled the turn at fire time, since the occupant may have left or changed by
        /// the time the belay event arrives.
        /// </summary>
        private void OnFired(KitStation st)
        {
            var p = st.Occupant; m_turnPending = true; m_turnByBot = p != null && p.IsBot;
        }

        public void RefundIfWindingUp()
        {
            // Only a turn still in the "Action" state was cut short; once past it the turn has
            // resolved and nothing is refunded.
            if (m_turnPending && St.States != null && St.States.GetStateName() == "Action")
            {
                St.RefundCooldown();
                KitSelfTest.Note("capstan " + Index + " turn cut by a suspend: cooldown refunded");
            }
            // Cleared on every call, so a later belay never credits a turn that a suspend already
            // ended.
            m_turnPending = false;
        }

        /// -1 port, +1 stbd - the side the trap sits on, the side its cleats live on.
        public int Side => Layout.Capstans[Index].x > 0f ? 1 : -1;

        /// Phase 2 opens the flanking bearing in the trap's angle list.
        public void WakeBow() => Fx.SetAngleList(St.Trap, Layout.BearingList(Index, bowAwake: true));

        private void OnBelay()
        {
            // The pending flag is consumed up front so each fired turn credits at most one belay,
            // whichever branch runs.
            var pending = m_turnPending; var byBot = m_turnByBot; m_turnPending = false;
            // A belay landing after the fight ends or while the station is suspended, dormant or
            // retired spends no cooldown.
            if (!m_boss.Fighting || St.Suspended || St.Dormant || St.Retired)
            {
                St.RefundCooldown(); return;
            }
            var c = AimedCleat();
            if (c >= 0)
            {
                var p = St.Occupant;
                // Credit goes to whoever fired the turn; with no fire recorded, the current
                // occupant decides, and an empty seat counts as a bot.
                m_boss.Belay(this, c, pending ? byBot : p == null || p.IsBot);
            }
            else St.RefundCooldown();
        }

        /// The awake cleat the barrel is lined up with, or -1.
        public int AimedCleat()
        {
            var aim = St.AimDegrees;
            foreach (var c in Layout.CapstanCleats(Index, m_boss.BowAwake))
            {
                // A cleat matches when the barrel sits within 1 degree of its bearing, so a barrel
                // between two bearings matches neither.
                if (Mathf.Abs(Mathf.DeltaAngle(aim, Layout.Bearing(Index, c))) <= Tuning.BearingMatch) return c;
            }
            return -1;
        }

        /// The one cleat that needs a turn: one of this capstan's held cleats still awake and
        /// owed blows first; else, unless the deck is owed elsewhere, the free awake cleat
        /// nearest the hero's height. -1 when nothing needs this drum.
        public int Job()
        {
            if (!m_boss.Fighting) return -1;
            var own = Layout.CapstanCleats(Index, m_boss.BowAwake);

            foreach (var c in own)
            {
                var cl = m_boss.Board[c];
                if (cl.Held && cl.Awake && cl.Blows > 0) return c;
            }
            // While the deck reads Under, no capstan starts a new cleat; only blows owed on held
            // cleats still get turns.
            if (m_boss.Deck.AnyUnder) return -1;

            var y = m_boss.HeroLocal.y;
            var best = -1; var bestDy = float.MaxValue;
            foreach (var c in own)
            {
                var cl = m_boss.Board[c];
                if (!cl.Awake || cl.Held || m_boss.Hold.IsTargeted(c)) continue;
                var dy = Mathf.Abs(Layout.Cleats[c].y - y);
                if (dy < bestDy) { best = c; bestDy = dy; }
            }
            // If our own seated coil is at least as close to the hero's height as the best
            // candidate, moving it gains nothing, so no job.
            if (best >= 0 && CoilCleat >= 0)
            {
                var own2 = m_boss.Board[CoilCleat];
                if (own2.Holder == Holder.Capstan && own2.HolderId == Index
                    && Mathf.Abs(Layout.Cleats[CoilCleat].y - y) <= bestDy) return -1;
            }

            // Predicted hold change: this side adds 0.25 and the coil we would lift removes its
            // side's 0.25; moving a coil across the rope gives, for example, 0.25 - (-0.25) = 0.5.
            var nextHold = Side * Tuning.CoilWeight - (CoilCleat >= 0 ? m_boss.Board[CoilCleat].Side * Tuning.CoilWeight : 0f);
            // The rail check counts our own seated coil on this side as one slot already freed by
            // the move.
            if (best >= 0 && m_boss.Hold.Allowed(nextHold, 0f) && m_boss.Hold.RoomOnRail(Side, OwnCoilOn(Side) ? 1 : 0)) return best;
            return -1;
        }

        /// Our own coil is seated on this side of the rope already.
        public bool OwnCoilOn(int side)
        {
            if (CoilCleat < 0) return false;
            var own = m_boss.Board[CoilCleat];
            return own.Holder == Holder.Capstan && own.HolderId == Index && own.Side == side;
        }

        /// The bar: the barrel is already where a trap turn ends.
        public bool BotCanHit() => Job() is int c && c >= 0 && Mathf.Abs(Mathf.DeltaAngle(St.AimDegrees, Layout.Bearing(Index, c))) <= Tuning.BearingMatch;

        public Vector2? BotAim()
        {
            var c = Job();
            if (c < 0) return null;
            return m_boss.World(Layout.Cleats[c]);
        }

        /// Four seconds of nothing owing the deck: a bot off a turn that never comes takes its
        /// hands off the station.
        public bool BotShouldExit() => m_noJob > Tuning.CapstanIdleExit;

        public void Tick(float dt)
        {
            // The idle clock only runs for a bot occupant; players and empty seats keep it at
            // zero.
            if (St.Occupant != null && St.Occupant.IsBot)
                m_noJob = Job() >= 0 ? 0f : m_noJob + dt;
            else m_noJob = 0f;
            Coil.Tick(dt);
        }
    }
}
