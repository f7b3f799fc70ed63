using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Stations that act as one: the seat is the one a player works, and the followers sleep,
    /// wake, lock and retire with it (the kit refuses them Action of their own).
    /// </summary>
    public sealed class StationGroup
    {
        public KitStation Seat { get; private set; }
        public IEnumerable<KitStation> Followers { get { return m_followers; } }

        private readonly List<KitStation> m_followers;

        public StationGroup(KitBoss boss, KitStation seat, IList<KitStation> followers, GroupMode mode)
        {
            Seat = seat;
            // The seat is never its own follower, and a station listed twice follows once.
            m_followers = (followers ?? new KitStation[0]).Where(f => f != null && f != seat).Distinct().ToList();
            seat.Group = this;
            seat.IsFollower = false;
            foreach (KitStation f in m_followers)
            {
                f.Group = this;
                f.IsFollower = true;
            }
        }

        /// <summary>
        /// The bot rule for the seat when its spec gives no CanHit: the game must agree, and with
        /// LineOfSight some awake member of the group must see the hero (the group's shot may come
        /// from any of them).
        /// </summary>
        public bool DefaultSeatCanHit(Player hero)
        {
            if (hero == null || !Seat.VanillaCanHit) return false;
            if (!Seat.Spec.LineOfSight) return true;
            // The same raised ends as the single-station rule: station +6, hero +8.
            Vector2 to = Seat.BotAimPoint.HasValue ? Seat.BotAimPoint.Value
                                                   : (Vector2)hero.transform.position + new Vector2(0f, 8f);
            if (KitGeom.LineClear((Vector2)Seat.transform.position + new Vector2(0f, 6f), to, 512)) return true;
            foreach (KitStation f in m_followers)
            {
                if (f == null || f.Dormant || f.Retired) continue;
                if (KitGeom.LineClear((Vector2)f.transform.position + new Vector2(0f, 6f), to, 512)) return true;
            }
            return false;
        }
    }
}
