using BossKit;
using UnityEngine;

namespace DragonBoss
{
    /// <summary>Reports every spawned flame object to the hoard, all under one key.</summary>
    internal sealed class FlameRelay : MonoBehaviour
    {
        public IgnisHoard Hoard;
        public int Key;
        public int Reported;

        private void MsgOnObjectSpawn(GameObject obj)
        {
            if (Hoard == null || obj == null) return;
            // Zero means no key yet. The first spawn takes a key, and every later puff from this
            // relay shares it.
            if (Key == 0) Key = Hoard.NextKey();
            Reported++;
            Hoard.TrackPuff(obj, Key);
        }
    }

    /// <summary>Hands every spawned boulder to the hoard and counts it.</summary>
    internal sealed class ChuteRelay : MonoBehaviour
    {
        public IgnisHoard Hoard;
        public int Reported;

        private void MsgOnObjectSpawn(GameObject obj)
        {
            if (Hoard == null || obj == null) return;
            // Spawned objects without an IgnisBoulder are ignored and not counted.
            IgnisBoulder b = obj.GetComponent<IgnisBoulder>();
            if (b != null)
            {
                Reported++;
                // Init comes before tracking so the boulder's start point is set before anything
                // else uses it.
                b.Init(Hoard);
                Hoard.TrackBoulder(b);
            }
        }
    }
}
