using UnityEngine;

namespace GoblinKingBoss
{
    // A tower's view of its pour: where it falls and how long it has run.
    internal struct TowerView
    {
        public Vector2 Pour;
        public bool Full;
        public bool Awake;
        public float PourAge;
        public float CartClear;

        // Whether p lies within the pour's patch, grown by `grow`.
        public bool InPatch(Vector2 p, float grow)
        {
            // The patch spans ±16 horizontally and ±8 vertically around the pour.
            return Mathf.Abs(p.x - Pour.x) <= 16f + grow
                && Mathf.Abs(p.y - Pour.y) <= 8f + grow;
        }

        // Wet only for a short window after the pour starts.
        public bool Dousing { get { return PourAge >= Tuning.DouseFrom && PourAge <= Tuning.DouseTo; } }
    }
}
