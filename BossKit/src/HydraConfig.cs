/*
 * Build finds the loaded BossHydra prefab, takes its Boss component and copies its entry room,
 * entry props, player offset, door seal, and hero and boss win effects and delays into static
 * properties. The private setters mean only Build writes them. It throws when the prefab, its Boss
 * or the entry room is missing.
 */
using System;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Placement and presentation pieces a custom boss takes from the base game's BossHydra.
    /// </summary>
    public static class HydraConfig
    {
        public static Room EntryRoom { get; private set; }
        public static SpawnGroup EntryRoomProps { get; private set; }
        public static Vector2 PlayerEntryRoomOffset { get; private set; }
        public static GameObject DoorSeal { get; private set; }
        public static GameObject HeroWinEffect { get; private set; }
        public static float HeroWinEffectDelay { get; private set; }
        public static GameObject BossWinEffect { get; private set; }
        public static float BossWinEffectDelay { get; private set; }
        internal static bool Built { get; private set; }

        internal static void Build()
        {
            var go = Util.Prefab("BossHydra");
            var boss = go != null ? go.GetComponent<Boss>() : null;
            // Util.Prefab returns null when no loaded root object has this name, so calling Build
            // too early fails here.
            if (boss == null) throw new InvalidOperationException("BossHydra is not loaded or has no Boss");

            EntryRoom = boss.GetEntryRoomPrefab();
            if (EntryRoom == null) throw new InvalidOperationException("BossHydra has no entry room");
            EntryRoomProps = boss.GetEntryRoomProps();
            PlayerEntryRoomOffset = boss.GetPlayerEntryRoomOffset();

            // Read straight from the boss's private field.
            DoorSeal = Util.Get<GameObject>(boss, "m_roomDoorSealPrefab");

            HeroWinEffect = boss.GetHeroWinEffect();
            HeroWinEffectDelay = boss.GetHeroWinEffectDelay();
            BossWinEffect = boss.GetBossWinEffect();
            BossWinEffectDelay = boss.GetBossWinEffectDelay();

            // Built is set last, so a throw above leaves it false while some properties may
            // already be assigned.
            Built = true;
        }

        public const float HeroWinPause = 4.3f;

        public const float HeroWinRunAround = 6.25f;
    }
}
