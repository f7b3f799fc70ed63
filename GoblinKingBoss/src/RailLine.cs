using UnityEngine;

namespace GoblinKingBoss
{
    // The arena's rail line as pure geometry in room-local coordinates: a
    // figure eight of two straights crossing at (0,-5), each tangent to
    // radius-35 loops around (80,-5) and (-80,-5). The lap coordinate s is
    // wrapped into [0, LapLen):
    //   0            .. Diag              first straight, rising to the right
    //   Diag         .. Diag+Arc          right loop
    //   Diag+Arc     .. 2*Diag+Arc        second straight, rising to the left
    //   2*Diag+Arc   .. LapLen            left loop
    internal static class RailLine
    {
        public static readonly float L;
        public static readonly float TH;
        public static readonly float UX;
        public static readonly float UY;
        public static readonly float A0;
        public static readonly float B0;
        public static readonly float Arc;
        public static readonly float Diag;
        public static readonly float LapLen;
        public static readonly float Cross1; // lap coordinates where the straights cross
        public static readonly float Cross2;

        static RailLine()
        {
            // Loop centres are 80 out from the crossing and loops have radius 35. L = sqrt(80² −
            // 35²) ≈ 71.9 is the tangent length from the crossing to each loop.
            const float Rout = 80f, Rin = 35f;
            L = Mathf.Sqrt(Rout * Rout - Rin * Rin);
            TH = Mathf.Asin(Rin / Rout);
            UX = Mathf.Cos(TH); UY = Mathf.Sin(TH);
            // A0 and B0 are the angles of the tangent points on the right and left loops where the
            // straights join.
            A0 = Mathf.Atan2(L * UY, L * UX - Rout);
            float mid = Mathf.Atan2(-L * UY, L * UX - Rout);
            // The loop arc is the angle swept between the two tangent points times the radius; Mod
            // keeps the sweep positive.
            Arc = Mod(A0 - mid, 2f * Mathf.PI) * Rin;
            Diag = 2f * L;
            LapLen = 2f * Diag + 2f * Arc;
            B0 = Mathf.Atan2(L * UY, -L * UX + Rout);
            Cross1 = L;
            // Each straight passes the crossing at its midpoint, L along it.
            Cross2 = Diag + Arc + L;
        }

        public static float Mod(float a, float m)
        {
            // The % operator keeps the sign of a, so a negative remainder is shifted up into [0,
            // m).
            float r = a % m;
            return r < 0f ? r + m : r;
        }

        public static float Wrap(float s)
        {
            return Mod(s, LapLen);
        }

        // Centre-line position at lap coordinate s, plus the unit tangent in
        // the direction of increasing s.
        public static Vector2 At(float s, out Vector2 tangent)
        {
            // These constants must match the static constructor.
            float Rout = 80f, Rin = 35f, cy = -5f;
            s = Wrap(s);
            if (s < Diag)
            {
                float x = s - L;
                tangent = new Vector2(UX, UY);
                return new Vector2(x * UX, cy + x * UY);
            }
            s -= Diag;
            if (s < Arc)
            {
                // The right loop is walked clockwise, so the angle falls as s grows.
                float a = A0 - s / Rin;
                tangent = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
                return new Vector2(Rout + Rin * Mathf.Cos(a),
                                   cy + Rin * Mathf.Sin(a));
            }
            s -= Arc;
            if (s < Diag)
            {
                float x = L - s;
                tangent = new Vector2(-UX, UY);
                return new Vector2(x * UX, cy - x * UY);
            }
            s -= Diag;
            // The left loop is walked counterclockwise, so the angle grows with s.
            float b = B0 + s / Rin;
            tangent = new Vector2(-Mathf.Sin(b), Mathf.Cos(b));
            return new Vector2(-Rout + Rin * Mathf.Cos(b), cy + Rin * Mathf.Sin(b));
        }

        public static Vector2 At(float s)
        {
            Vector2 t; return At(s, out t);
        }

        // How far ahead of position s along travel direction dir (+1/-1) a
        // lap coordinate `target` lies, in [0, LapLen).
        public static float Ahead(float s, float target, int dir)
        {
            // Example: with s = 10, target = 5 and dir = +1, the result is LapLen − 5, nearly a
            // full lap ahead.
            return Wrap(dir * (target - s));
        }

        // The lap coordinate on the line nearest a point.
        public static float Nearest(Vector2 p, out float dist)
        {
            float best = 0f, bestSq = float.MaxValue;
            // Coarse pass samples about every 1 px of lap, then a fine pass searches ±1 px in 0.05
            // steps around the best sample.
            int n = Mathf.CeilToInt(LapLen);
            for (int i = 0; i < n; i++)
            {
                float s = LapLen * i / n;
                float sq = (At(s) - p).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = s; }
            }
            for (float o = -1f; o <= 1f; o += 0.05f)
            {
                float s = Wrap(best + o);
                float sq = (At(s) - p).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = s; }
            }
            dist = Mathf.Sqrt(bestSq);
            return best;
        }

        // The point 4 px below the centre line at s.
        public static Vector2 Seat(float s)
        {
            return At(s) - new Vector2(0f, 4f);
        }
    }
}
