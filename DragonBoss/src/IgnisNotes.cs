/*
 * Relays notes to the self-test and keeps three static stop counters: CountStop adds to one of
 * them per stopped streak, and Breath reports the totals and zeroes them, so each report covers
 * the stops since the previous Breath. Counting runs whether or not the self-test is active; only
 * the note is suppressed.
 */
using BossKit;

namespace DragonBoss
{
    // Host notes: which cover kind stopped the flame streaks, totalled per breath.
    // Silent outside the self-test.
    internal static class IgnisNotes
    {
        public static void Note(string what)
        {
            if (KitSelfTest.Active) KitSelfTest.Note("Ignis: " + what);
        }

        static int s_stopsHeap, s_stopsMound, s_stopsMimic;

        public static void CountStop(Cover c)
        {
            // A null cover is ignored; any kind other than Heap or Mound is counted as a mimic.
            if (c == null) return;
            if (c.Kind == CoverKind.Heap) s_stopsHeap++;
            else if (c.Kind == CoverKind.Mound) s_stopsMound++;
            else s_stopsMimic++;
        }

        public static void Breath(int waves, int tongues)
        {
            Note("breath: " + waves + " wave(s), " + tongues + " tongues; stopped on heap "
                + s_stopsHeap + ", mounds " + s_stopsMound + ", mimics " + s_stopsMimic);
            // Zeroed after reporting so the next breath starts from nothing.
            s_stopsHeap = s_stopsMound = s_stopsMimic = 0;
        }
    }
}
