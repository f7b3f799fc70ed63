using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Decides whether a hit on <paramref name="health"/> lands.
    /// </summary>
    public delegate HitVerdict HitFilter(Health health, DamageInfo info, bool hitFriendly);

    /// <summary>A <see cref="HitFilter"/>'s answer.</summary>
    public enum HitVerdict
    {
        /// <summary>The hit lands.</summary>
        Allow,

        /// <summary>The hit is thrown out.</summary>
        Cancel,
    }

    /// <summary>
    /// How a group of stations acts together.
    /// </summary>
    public enum GroupMode
    {
        /// <summary>
        /// The meaning of each member comes from the code that reads it.
        /// </summary>
        FireAll,
        CopyAim,
        Select,
    }

    /// <summary>Whether a boss is in the final-boss rotation, and how.</summary>
    public enum RotationMode
    {
        /// <summary>
        /// Only the name is given here; its behaviour lies with the code that uses it.
        /// </summary>
        Rotation,

        Always,

        Off,
    }
}
