using System;
using UnityEngine;

namespace KrakenBoss;

/// <summary>
/// The deck's lean. L chases the coil sum plus a swell at the phase's rate, jumps push it
/// on top, and each rail goes under at 0.8 and comes back up below 0.5.
/// </summary>
internal sealed class DeckList
{
    /// <summary>Deck lean, -1 to 1.</summary>
    public float L;
    /// <summary>The lean L is chasing this tick.</summary>
    public float T;
    /// <summary>While set, the swell is off and L chases level.</summary>
    public bool Calm;
    /// <summary>
    /// Lean change per second over the last step, including jump push.
    /// </summary>
    public float DLdt;
    /// <summary>
    /// Selects swell period and chase rate; values outside 1 to 3 are clamped.
    /// </summary>
    public int Phase = 1;
    public bool AnyUnder => m_under[0] || m_under[1];
    /// <summary>
    /// Side 1 maps to slot 0; 0 or less map to slot 1.
    /// </summary>
    public bool IsUnder(int side) => m_under[Slot(side)];
    /// <summary>Phase of the swell sine, in radians.</summary>
    public float SwellAngle;
    public float Swell => Calm ? 0f : Tuning.SwellAmplitude * Mathf.Sin(SwellAngle);

    // Jump push still to be handed to L.
    private float m_jumpLeft;
    public bool Jumping => Mathf.Abs(m_jumpLeft) > 0.0001f;
    /// <summary>Push the deck 0.6 toward a side, handed over at the jump rate.</summary>
    public void Jump(int side)
    {
        // Pushes add up; side 0 gives no push since its sign is 0.
        m_jumpLeft += Tuning.JumpSize * Mathf.Sign(side);
    }

    /// <summary>Raised when a rail goes under, and when it comes back up.</summary>
    public event Action<int> RailUnder;
    public event Action<int> RailUp;

    private readonly bool[] m_under = new bool[2];
    /// <summary>Each rail's band: Level below 0.2, Light below 0.5, Hard above, Under while flooded.</summary>
    private readonly Band[] m_band = new Band[2];

    private static int Slot(int side) => side <= 0 ? 1 : 0;
    public Band BandOf(int side) => m_band[Slot(side)];

    public void Step(float dt, float coilSum)
    {
        if (dt <= 0f) return;              // a paused step does nothing

        float start = L;
        float period = Tuning.SwellPeriod[Mathf.Clamp(Phase, 1, 3)];
        SwellAngle += 2f * Mathf.PI * dt / period;
        // Keeps the angle bounded so the sine does not lose precision over a long fight.
        if (SwellAngle > 2f * Mathf.PI) SwellAngle -= 2f * Mathf.PI;

        // Calm holds the target level.
        T = Calm ? 0f : Mathf.Clamp(coilSum + Swell, -1f, 1f);
        float rate = Tuning.ChaseRate[Mathf.Clamp(Phase, 1, 3)];
        // L moves toward T at most rate * dt per step, so a jump in coil sum leans the deck
        // gradually.
        float step = Mathf.Clamp(T - L, -rate * dt, rate * dt);

        // A jump is handed over at its own rate, and a chase step against it is dropped.
        if (Jumping)
        {
            float jumpRate = 2.4f;
            float give = Mathf.Clamp(m_jumpLeft, -jumpRate * dt, jumpRate * dt);
            m_jumpLeft -= give;
            // While a jump hands over, a chase step in the other direction is dropped, so the jump
            // is not undone by the chase.
            if (step * give < 0f) step = 0f;
            L += give;
        }

        L = Mathf.Clamp(L + step, -1f, 1f);
        // At the end stop, whatever jump still pushes further out is dropped.
        if (L >= 1f || L <= -1f)
            if (m_jumpLeft * L > 0f) m_jumpLeft = 0f;

        DLdt = (L - start) / dt;

        UpdateRail(1);
        UpdateRail(-1);
    }

    /// <summary>Put a rail under at 0.8, bring it back up below 0.5, and set its band.</summary>
    private void UpdateRail(int side)
    {
        int slot = Slot(side);
        float h = L * side;

        // Goes under at 0.8 and stays under until below 0.5, so the rail does not flicker near one
        // limit.
        if (!m_under[slot] && h >= Tuning.UnderOn)
        {
            m_under[slot] = true;
            var under = RailUnder;
            if (under != null) under(side);
        }
        else if (m_under[slot] && h < Tuning.UnderOff)
        {
            m_under[slot] = false;
            var up = RailUp;
            if (up != null) up(side);
        }

        if (m_under[slot]) { m_band[slot] = Band.Under; return; }
        // A lean toward the other side gives a negative h and counts as Level.
        m_band[side == 1 ? 0 : 1] = h < Tuning.BandLight ? Band.Level : h < Tuning.BandHard ? Band.Light : Band.Hard;
    }

    /// <summary>Which side the deck leans to, 0 near level.</summary>
    public int LowSide => Mathf.Abs(L) < Tuning.BandLight ? 0 : L > 0 ? 1 : -1;

    /// <summary>Whether a 0.6 push toward the side opposite the pin would put that rail under.</summary>
    public bool WouldDrown(int pinSide) => L * -pinSide + Tuning.JumpSize >= Tuning.UnderOn;

    /// <summary>Clear both rails' flooded state.</summary>
    public void ResetRails()
    {
        // Bands and events are left as they are until the next step updates them.
        m_under[0] = m_under[1] = false;
    }
}
