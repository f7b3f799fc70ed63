using System;

namespace WizardBoss
{
    // The rune circle's 30-degree rotating window.
    //
    // Manned, it beats every 0.5 s and retargets toward the stick on each
    // beat; empty, it steps one notch in Dir per beat of the phase's step.
    internal sealed class Ratchet
    {
        /// <summary>
        /// m_prev is the centre angle in degrees at the last boundary, and the glide starts from
        /// it.
        /// </summary>
        float m_prev;
        /// <summary>
        /// m_t is the time since the last beat, kept in the range [0, Period) after each Tick.
        /// </summary>
        float m_t;
        int m_phase;

        public bool Active { get; private set; }
        public bool Manned { get; private set; }
        public int Cur { get; private set; }
        public int Next { get; private set; }
        public float Width { get; private set; }
        public float Period { get; private set; }
        public int Dir { get; private set; }

        // Advances produced by the most recent Tick. A frame can cross more
        // than one boundary.
        public bool BeatThisTick { get; private set; }
        public bool StepThisTick { get; private set; }

        public void Start(int startNotch, int dir, bool manned, int phaseIndex)
        {
            Active = true;
            // The phase is clamped to 0..2 because it indexes the three-entry Tuning arrays.
            m_phase = Clamp(phaseIndex, 0, 2);
            Dir = dir >= 0 ? 1 : -1;
            // Mod keeps the notch in 0..11; for example, a start notch of -1 becomes 11.
            Cur = Mod(startNotch);
            // first target defaults to Cur
            Next = Cur;
            // With m_prev set to Cur*30, the first frame has no glide.
            m_prev = Cur * 30f;
            m_t = 0f;
            Manned = manned;
            ApplyMode();
            BeatThisTick = false;
            StepThisTick = false;
        }

        public void Stop()
        {
            Active = false;
            BeatThisTick = false;
            StepThisTick = false;
        }

        void ApplyMode()
        {
            Period = Manned ? 0.5f : Tuning.EmptyStep[m_phase];
            Width = Manned ? Tuning.WidthManned[m_phase] : Tuning.WidthEmpty[m_phase];
        }

        public void Tick(float dt, bool mannedNow, float stickX, float stickY)
        {
            BeatThisTick = false;
            StepThisTick = false;
            if (!Active || dt <= 0f) return;

            m_t += dt;
            // This is a loop rather than an if, so a long dt crosses every boundary it spans. The
            // remainder is kept, so no time is lost.
            while (m_t >= Period)
            {
                // The glide position is captured before m_t is reduced, so the next glide starts
                // where the window visibly was.
                m_prev = Norm(CentreAt(m_t));
                m_t -= Period;
                // oldCur holds the notch from before the advance; StepThisTick is set only if Cur
                // actually moved.
                int oldCur = Cur;
                Cur = Next;
                // A change between manned and empty takes effect only on a beat, which changes
                // Period and Width there.
                if (mannedNow != Manned)
                {
                    Manned = mannedNow;
                    ApplyMode();
                }
                Next = Manned ? Pick(stickX, stickY) : Mod(Cur + Dir);
                BeatThisTick = true;
                if (Cur != oldCur) StepThisTick = true;
            }
        }

        // The notch whose direction is nearest the stick, keeping the current
        // one while the stick is near centre. Only the current notch and its
        // two neighbours are candidates; directions are compared on screen.
        public int Pick(float stickX, float stickY)
        {
            // Stick magnitudes of 0.5 or less count as centred and keep the current notch.
            if (Math.Sqrt(stickX * stickX + stickY * stickY) <= 0.5)
                return Cur;

            double da = Math.Atan2(stickY, stickX) * 180.0 / Math.PI;
            int best = Cur;
            double bestDiff = double.MaxValue;
            for (int d = -1; d <= 1; d++)
            {
                int n = Mod(Cur + d);
                double diff = Math.Abs(AngDiff(da, ScreenAngle(n)));
                // A later candidate must beat the earlier one by more than 1e-6, so on a tie the
                // lower offset (-1 before 0) wins.
                if (diff < bestDiff - 1e-6)
                {
                    best = n;
                    bestDiff = diff;
                }
            }
            return best;
        }

        // Screen-space angle of a notch. Not the obvious 30*n: the circle is a
        // 32 x 20 ellipse, so equal angles are not equal distances.
        public static double ScreenAngle(int n)
        {
            double o = n * 30.0 * Math.PI / 180.0;
            // For example, notch 1 at 30 degrees gives atan2(10, 27.7), about 19.9 degrees on
            // screen.
            return Math.Atan2(20.0 * Math.Sin(o), 32.0 * Math.Cos(o)) * 180.0 / Math.PI;
        }

        float CentreAt(float t)
        {
            // The glide lasts 0.12 s; g runs from 0 to 1 and then holds at 1.
            float g = Math.Min(1f, t / 0.12f);
            // AngDiff takes the short way round. From 350 to 0 it moves +10, not -350.
            return m_prev + (float)AngDiff(Cur * 30f, m_prev) * g;
        }

        public float Centre { get { return Norm(CentreAt(m_t)); } }

        // True while the boundary glide is in progress.
        public bool Gliding
        {
            // The 0.01-degree threshold treats a glide of zero length as not gliding.
            get { return Active && m_t < 0.12f && Math.Abs(AngDiff(Cur * 30.0, m_prev)) > 0.01; }
        }

        public bool Inside(float aDeg)
        {
            // Width is the full arc, so half of it applies on each side of the centre.
            return Active && Math.Abs(AngDiff(aDeg, Centre)) <= Width * 0.5f;
        }

        public float SecondsToBeat { get { return Math.Max(0f, Period - m_t); } }

        /// <summary>
        /// C# % keeps the sign of the dividend, hence the +12 for negative values.
        /// </summary>
        public static int Mod(int n) { int m = n % 12; return m >= 0 ? m : m + 12; }
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        public static double AngDiff(double a, double b)
        {
            // The result is in [-180, 180). For example, AngDiff(350, 10) = -20.
            double d = (a - b + 180.0) % 360.0; if (d < 0) d += 360.0;
            return d - 180.0;
        }

        static float Norm(float a) { float m = a % 360f; return m < 0 ? m + 360f : m; }
    }
}
