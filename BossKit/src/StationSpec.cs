using System;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// How a boss arms one station: when it wakes or retires, who may work it, where its seat and
    /// action centre sit, and the bot rules that replace the game's own.
    /// </summary>
    public sealed class StationSpec
    {
        /// <summary>A name for log lines and for the boss's own lookups.</summary>
        public string Kind;

        /// <summary>The phase the station wakes in; above 1 it starts dormant.</summary>
        public int WakePhase = 1;
        /// <summary>The phase change never wakes it; the boss does (WakeStations or SetDormant).</summary>
        public bool WakeByBoss;
        /// <summary>The phase it retires in; 0 never.</summary>
        public int RetirePhase;
        /// <summary>A dormant station is tinted dark.</summary>
        public bool DimWhenDormant = true;

        /// <summary>Bots never use it.</summary>
        public bool HumanOnly;
        /// <summary>A bot fires only with a clear line to the hero (used when CanHit is null).</summary>
        public bool LineOfSight = true;
        /// <summary>The station's hits carry the boss damage multiplier.</summary>
        public bool ApplyBossDamage;

        public float? AimInitial;
        /// <summary>Where the seat is drawn, relative to the station; the prompt and enter zone move there.</summary>
        public Vector2? DrawnSeatLocal;
        /// <summary>Where the game measures the action centre, relative to the station.</summary>
        public Vector2? ActionCentreLocal;
        /// <summary>A solid box relative to the station that bodies cannot cross.</summary>
        public Rect? BlockerLocal;

        /// <summary>Seconds a bot waits with the hero out of range before it leaves.</summary>
        public float ExitAfterIdle = 2.5f;

        // Bot rules; null leaves the kit's default.
        public Func<KitStation, Player, bool> CanHit;
        public Func<KitStation, Player, bool> ShouldEnter;
        public Func<KitStation, Player, bool> ShouldExit;
        public Func<KitStation, Player, Vector2?> BotAim;
    }
}
