using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// A latched "I want to use this panel" flag for a station the boss may only use while
    /// it is not busy. The request expires once it has waited longer than the expiry in
    /// free (not busy) time; time spent busy does not count.
    /// </summary>
    public sealed class StationRequest
    {
        private readonly KitStation m_station;
        private readonly float m_expiry;
        private bool m_pending, m_busy;
        private float m_freeElapsed, m_lastTick;

        /// <summary>
        /// The expiry is measured in seconds of free time on the clock chosen by Now.
        /// </summary>
        public StationRequest(KitStation station, float expiry) { m_station = station; m_expiry = expiry; }

        // The boss's own unpaused clock; Unity's clock when there is no boss.
        private float Now()
        {
            return m_station != null && m_station.Boss != null ? m_station.Boss.UnpausedTime : Time.time;
        }

        /// <summary>
        /// Pressing again while pending restarts the free-time count from zero.
        /// </summary>
        public void Press() { m_pending = true; m_freeElapsed = 0f; m_lastTick = Now(); }

        public void SetBossBusy(bool busy)
        {
            // While busy the request is held, not spent.
            Tick();
            m_busy = busy;
        }

        public bool Pending { get { return m_pending; } }

        private void Tick()
        {
            float now = Now();
            // Free time grows only while pending and not busy. With an expiry of 2, one free
            // second plus five busy seconds plus one more free second gives 2, which does not yet
            // exceed it.
            if (m_pending && !m_busy) m_freeElapsed += now - m_lastTick;
            m_lastTick = now;
            if (m_pending && m_freeElapsed > m_expiry) Drop(refund: true);
        }

        /// <summary>True once, when the boss may go. Self-cleaning against a dead panel.</summary>
        public bool TryTake()
        {
            Tick();
            if (!m_pending || m_busy) return false;
            // A pending request whose station or occupant is gone is dropped with a refund instead
            // of being handed out.
            if (m_station == null || m_station.Occupant == null) { Drop(refund: true); return false; }
            m_pending = false;
            return true;
        }

        public void Drop(bool refund = true)
        {
            // The refund is paid only if a request was actually pending, so repeated Drop calls
            // refund at most once.
            bool was = m_pending;
            m_pending = false;
            // The press was never used, so give the cooldown back.
            if (was && refund && m_station != null) m_station.RefundCooldown();
        }
    }
}
