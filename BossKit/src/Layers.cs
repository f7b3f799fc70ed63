namespace BossKit
{
    /// <summary>
    /// Unity layer numbers as the base game uses them.
    /// </summary>
    public static class Layers
    {
        public const int Water = 4;
        public const int Wall = 9;
        public const int RoomBounds = 10;
        public const int Zones = 11;
        public const int Damage = 13;
        public const int DamagablePlayer = 14;

        public const int PlayerNoCollide = 15;
        public const int PlayerBase = 16;
        public const int DamageBase = 19;
        public const int Zone = 20;
        public const int Ghost = 21;
        public const int Prop = 22;
        public const int WallBase = 24;
        public const int DamagableProp = 25;

        /// <summary>Wall (9) and WallBase (24): 512 + 16777216.</summary>
        public const int WallsMask = 16777728;
        /// <summary>PlayerNoCollide (15) and PlayerBase (16): 32768 + 65536.</summary>
        public const int BodiesMask = 98304;
    }
}
