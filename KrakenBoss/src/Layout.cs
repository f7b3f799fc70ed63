using System.Collections.Generic;
using UnityEngine;

namespace KrakenBoss
{
    /// <summary>
    /// The ship's geometry in ship-local coordinates (relative to the room, which is
    /// carried with the moving ship), +Y up.
    /// </summary>
    internal static class Layout
    {
        // --- deck ---
        public const float DeckEdge = 88f;
        public const float DeckBottom = -67f;
        public const float DeckShoulder = 22f;

        // The deck outline, corner to corner.
        public static readonly Vector2[] DeckHull =
        {
            new Vector2(88f, -64.6f), new Vector2(70f, -67f), new Vector2(53f, -67f), new Vector2(53f, -71f),
            new Vector2(37f, -71f), new Vector2(37f, -67f), new Vector2(-58f, -67f), new Vector2(-88f, -61f),
            new Vector2(-88f, 22f), new Vector2(-8f, 54f), new Vector2(8f, 54f), new Vector2(88f, 22f),
        };

        // The sloping rail at the bow.
        public static readonly Vector2 BowRailFrom = new Vector2(88f, 22f);
        public static readonly Vector2 BowRailTo = new Vector2(8f, 54f);

        /// <summary>The brow at the top of the bow.</summary>
        public static readonly Vector2 StemCentre = new Vector2(0f, 57f);
        public static readonly Vector2 StemSize = new Vector2(16f, 6f);

        /// <summary>The sea strips beside the hull.</summary>
        public static readonly Rect SeaStripStarboard = new Rect(94f, -67f, 44f, 89f);
        public static readonly Rect SeaStripPort = new Rect(-138f, -67f, 44f, 89f);

        public const float RailOuter = 94f;

        public const float RailLine = 91f; // where the head rises
        public const float RailWidth = 6f;

        // --- the green-water tiles up each side ---
        public const float WaveTileX = 73f;
        public const float WaveTileY0 = -67f;
        public const float WaveTileStep = 16f;
        public const int WaveTiles = 6;
        public const float WaveTileHalfHeight = 8f;

        // --- scenery ---
        public static readonly Vector2 Foremast = new Vector2(0f, 26f);
        public static readonly Vector2 Mainmast = new Vector2(0f, -12f);
        public static readonly Vector2 MastCollider = new Vector2(10f, 8f);
        public static readonly Vector2 Lantern = new Vector2(0f, 14f);
        /// <summary>
        /// The lantern hangs 26.5 below the mainmast point: -12 - 14 - 0.5.
        /// </summary>
        public static readonly float LanternHeight = Mainmast.y - Lantern.y - 0.5f;

        public static readonly Vector2 Sea = new Vector2(0f, -91f);
        public static readonly Vector2 Deck = new Vector2(0f, -72f);

        public static readonly Vector2 RailOverlayStarboard = new Vector2(58f, -72f);
        public static readonly Vector2 RailOverlayPort = new Vector2(-58f, -72f);

        // --- footholds: three up each side, then the two at the bow ---
        public static readonly Vector2[] Cleats =
        {
            new Vector2(84f, 12f), new Vector2(84f, -20f), new Vector2(84f, -52f),
            new Vector2(-84f, 12f), new Vector2(-84f, -20f), new Vector2(-84f, -52f),
            new Vector2(50f, 33f), new Vector2(-50f, 33f),
        };
        public const int BowStarboard = 6;
        public const int BowPort = 7;

        /// <summary>Where the head wraps a cleat. The height only.</summary>
        public static readonly Vector2 WrapOffset = new Vector2(0f, -10f);

        // --- the grips: helm and capstans ---
        public static readonly Vector2 Helm = new Vector2(0f, -52f);
        public static readonly Vector2 HelmSeat = new Vector2(0f, 23f);
        public static readonly Vector2 HelmLash = new Vector2(0f, 7f); // where the head hooks in

        // The capstans: an outboard pair and an inboard pair.
        public static readonly Vector2[] Capstans =
        {
            new Vector2(44f, -20f), new Vector2(-44f, -20f),
            new Vector2(40f, 16f), new Vector2(-40f, 16f),
        };
        public static readonly Vector2 CapstanSeat = new Vector2(0f, 9f);
        public static readonly Rect CapstanBlocker = new Rect(-6f, -5f, 12f, 10f);

        public static readonly Vector2[] Hawsers =
        {
            new Vector2(70f, -18f), new Vector2(-70f, -18f),
            new Vector2(62f, 16f), new Vector2(-62f, 16f),
        };

        public static readonly Vector2 Bar = new Vector2(0f, 82.59f);

        // --- the guns ---
        public static readonly Vector2 GunR = new Vector2(-86f, -36f); // port
        public static readonly Vector2 GunL = new Vector2(86f, -36f); // starboard
        public static readonly Vector2[] GunsUp = { new Vector2(-58f, -60f), new Vector2(58f, -60f) };

        public const float GunSideMuzzle = 16f;
        public const float GunUpMuzzle = 10f;

        /// <summary>Where the gunner stands.</summary>
        public static readonly Vector2 GunSideSeat = new Vector2(0f, 9f);
        public static readonly Vector2 GunUpSeat = new Vector2(0f, 8f);

        // --- head ---
        public static readonly Vector2 HeadIntroPivot = new Vector2(-91f, -20f);
        public static readonly Vector2 EyeOffset = new Vector2(2.5f, 33.5f);
        public static readonly Vector2 HeadHitCentre = new Vector2(10f, 30f);
        public static readonly Vector2 HeadHitSize = new Vector2(36f, 40f);
        public static readonly Vector2 HeadBotAim = new Vector2(12f, 16f);
        public const float GlideZ = 98.5f;

        public static int SideOf(int cleat)
        {
            return Cleats[cleat].x > 0 ? 1 : -1;
        }

        /// <summary>The cleats at the bow, slots 6-7, stand on the sloping rail.</summary>
        public static bool IsBow(int cleat)
        {
            // Relies on the bow cleats being the last two slots.
            return cleat >= 6;
        }

        /// <summary>The normal of the rail a cleat stands on, out of the ship.</summary>
        public static Vector2 OutwardNormal(int cleat)
        {
            int side = SideOf(cleat);
            if (!IsBow(cleat))
            {
                return new Vector2(side, 0f);
            }
            // The bow rail slopes from (88,22) to (8,54); its normal is turned to point up and
            // out, then mirrored for port.
            Vector2 dir = BowRailTo - BowRailFrom;
            Vector2 normal = new Vector2(-dir.y, dir.x).normalized;
            if (normal.y < 0f)
            {
                normal = -normal;
            }
            return new Vector2(normal.x * side, normal.y);
        }

        /// <summary>How far inside the hull line the cleat stands.</summary>
        public static float EdgeDistance(int cleat)
        {
            Vector2 p = Cleats[cleat];
            Vector2 n = OutwardNormal(cleat);
            if (!IsBow(cleat))
            {
                // A side cleat at x 84 stands 4 inside the 88 edge.
                return DeckEdge - Mathf.Abs(p.x);
            }
            // distance to the sloped rail along its normal
            return Vector2.Dot(new Vector2(BowRailFrom.x * SideOf(cleat), BowRailFrom.y) - p, n);
        }

        /// <summary>True where a point is within reach of the cleat's foothold.</summary>
        public static bool InFoothold(int cleat, Vector2 p)
        {
            Vector2 c = Cleats[cleat];
            Vector2 n = OutwardNormal(cleat);
            Vector2 t = new Vector2(-n.y, n.x); // along the rail
            Vector2 d = p - c;
            float outward = EdgeDistance(cleat) - Vector2.Dot(d, n);
            float along = Vector2.Dot(d, t);
            // A point counts when it lies between the hull line and 24 inside it, and within 10
            // along the rail of the cleat.
            return outward >= 0f && outward <= Tuning.FootholdDepth && Mathf.Abs(along) <= Tuning.FootholdHalfHeight;
        }

        /// <summary>The middle of the cleat's face.</summary>
        public static Vector2 PinCentre(int cleat)
        {
            return Cleats[cleat] + new Vector2(0f, 4f);
        }

        public static Vector2 DripOffset(int cleat)
        {
            return new Vector2(6f * SideOf(cleat), -7f);
        }

        public static Vector2 ArmRoot(int cleat)
        {
            // Twelve units outward puts the arm root past the hull line for side cleats: 84 + 12 =
            // 96.
            return Cleats[cleat] + OutwardNormal(cleat) * 12f; // in the sea, clear of its own foothold
        }

        /// <summary>
        /// What a capstan hauls: its own side's cleats, plus the near bow cleat while the bow is awake.
        /// </summary>
        public static List<int> CapstanCleats(int capstan, bool bowAwake)
        {
            // Capstans 0 and 2 are starboard, 1 and 3 port; the side comes from the sign of x.
            int side = Capstans[capstan].x > 0f ? 1 : -1;
            List<int> result = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                if (SideOf(i) == side)
                {
                    result.Add(i);
                }
            }
            if (bowAwake)
            {
                result.Add(side > 0 ? BowStarboard : BowPort); // the near bow cleat
            }
            return result;
        }

        public static float Bearing(int capstan, int cleat)
        {
            Vector2 seat = Capstans[capstan] + CapstanSeat;
            Vector2 d = Cleats[cleat] - seat;
            float a = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // Bearings run from 0 to 360 degrees counterclockwise from +x, measured from the
            // capstan seat 9 above it.
            return a < 0f ? a + 360f : a;
        }

        /// <summary>The bearings from a capstan to each cleat it hauls, in degrees.</summary>
        public static float[] BearingList(int capstan, bool bowAwake)
        {
            // The result follows CapstanCleats order: the side cleats top to bottom, then the bow
            // cleat if awake.
            List<int> cleats = CapstanCleats(capstan, bowAwake);
            float[] result = new float[cleats.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Bearing(capstan, cleats[i]);
            }
            return result;
        }
    }
}
