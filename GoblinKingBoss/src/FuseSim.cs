using UnityEngine;

namespace GoblinKingBoss
{
    // The fuse as a small state machine. A lit spark burns back along the
    // rail at SparkSpeed until it reaches 19 behind the cart, where the blast
    // goes off. A steaming fuse counts its Timer down to fresh, lightable again;
    // a spent one counts down to dry.
    internal struct FuseSim
    {
        public FuseState State;
        public float SparkBack;  // distance of the spark behind the cart on the rail
        public float Timer;
        public float SparkSpeed;

        public static float KnotBack(int i)
        {
            switch (i)
            {
                // Knot 2 falls through to 30, the knot closest to the cart; knot 0 is the
                // farthest.
                case 1: return Tuning.KnotMid;
                case 0: return Tuning.KnotFar;
            }
            return Tuning.KnotNear;
        }

        public float TimeToBlast
        {
            get
            {
                return State == FuseState.Lit
                    ? Mathf.Max(0f, (SparkBack - 19f) / SparkSpeed)
                    : float.MaxValue;
            }
        }

        // How many fixed steps Step() needs to reach the end at `dt`.
        public int StepsToBlast(float dt)
        {
            if (State != FuseState.Lit || dt <= 0f) return 0;
            float back = SparkBack;
            int n = 0;
            // Capped at 100000 steps so a zero or negative speed cannot loop forever.
            do { back -= SparkSpeed * dt; n++; } while (back > 19f && n < 100000);
            return n;
        }

        // Advances one step. Returns true on the step the spark reaches the end.
        public bool Step(float dt)
        {
            switch (State)
            {
                case FuseState.Lit:
                    SparkBack -= SparkSpeed * dt;
                    if (SparkBack <= 19f)
                    {
                        // Clamped to the end so the spark never draws past it.
                        SparkBack = 19f;
                        return true;
                    }
                    break;
                case FuseState.Spent:
                case FuseState.Steaming:
                    Timer -= dt;
                    if (Timer <= 0f) { State = State == FuseState.Steaming ? FuseState.Fresh : FuseState.Dry; Timer = 0f; }
                    break;
            }
            return false;
        }
    }
}
