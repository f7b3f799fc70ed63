using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// BossKit's shared arena support: deriving an arena clone from a base game room.
    /// </summary>
    public static class KitArena
    {
        /// <summary>The base game arena every custom arena is cloned from.</summary>
        public const string BaseRoom = "RoomBossHydra_Colosseum";

        /// <summary>
        /// The arena's camera bounds in room-pivot local units:
        /// (-140.2435,-72) .. (140.2435,107), centred on x = 0.
        /// </summary>
        public static readonly Rect CameraBounds = new Rect(-140.2435f, -72f, 280.487f, 179f);

        /// <summary>
        /// Clone the base game Colosseum into the context's holder, with its PropsF/PropsL/
        /// PropsR/PropsB groups switched off. Returns the clone's <see cref="Room"/>.
        /// </summary>
        public static Room CloneColosseum(BossContext ctx, string newName)
        {
            // Throws if the Colosseum prefab is not loaded yet.
            var go = KitTemplates.Clone(BaseRoom, newName, ctx.Holder);
            foreach (string prop in new[] { "PropsF", "PropsL", "PropsR", "PropsB" })
            {
                var props = go.transform.Find(prop);
                // Missing groups are skipped. Switching a group off changes only the clone,
                // because the source is left untouched.
                if (props != null) props.gameObject.SetActive(false);
            }
            var room = go.GetComponent<Room>();
            if (room == null) throw new System.InvalidOperationException(
                BaseRoom + " has no Room component");
            return room;
        }
    }
}
