using System;
using System.Collections.Generic;
using UnityEngine;

namespace KrakenBoss;

/// <summary>
/// The arm logic, all in data. Three arms raise coils onto cleats on the side away from
/// the hero, let go of coils that would push a rail past the flood band, and now and then
/// pull one held arm taut for a three-second heave.
/// </summary>
internal sealed class KrakenHold
{
    /// <summary>Seconds an arm spends rising before it wraps.</summary>
    public const float RiseTime = 0.4f;
    /// <summary>
    /// Seconds an arm spends wrapping before it either clamps its cleat or whips off.
    /// </summary>
    public const float ClampTime = 0.4f;
    /// <summary>
    /// Seconds a whip-off lasts before the arm is free again.
    /// </summary>
    public const float WhipTime = 0.4f;

    /// <summary>Fires whenever an arm's phase or cleat is set; not on a bare timer update.</summary>
    public event Action<ArmState> Changed;
    /// <summary>Fires when a taut arm starts its heave.</summary>
    public event Action<ArmState> HeaveStarted;
    /// <summary>
    /// Ids equal array indices, so Arms[HeaveArm] and Arms[HolderId] look up the right arm.
    /// </summary>
    public readonly ArmState[] Arms = { new ArmState { Id = 0 }, new ArmState { Id = 1 }, new ArmState { Id = 2 } };
    public readonly CleatState[] Cleats;
    public readonly DeckList Deck;
    public bool Enabled;

    /// <summary>Which side of the deck the hero stands on; pulls go against it.</summary>
    public int HeroSide = 1;
    /// <summary>Where the hero stands; arms prefer cleats far from him, and a cleat in his
    /// foothold is not let go.</summary>
    public float HeroY;
    public float HeroX;
    /// <summary>
    /// Index of the arm pulled taut or heaving; -1 when none, and only one heave runs at a time.
    /// </summary>
    public int HeaveArm = -1;
    /// <summary>
    /// Set only once the taut arm has held for 0.4 s; before that the heave is pending and counted
    /// by WorstSum, not ActiveSum.
    /// </summary>
    public bool HeaveActive;
    /// <summary>When set, a flooded deck is unstuck at the next plan.</summary>
    public bool HeadAway;
    /// <summary>When set, a flooded deck is unstuck once it has been under long enough.</summary>
    public bool Riding;
    /// <summary>
    /// Replaceable so the heave interval can be fixed in tests; called as (min, max).
    /// </summary>
    public Func<float, float, float> Range = UnityEngine.Random.Range;

    /// <summary>
    /// The first heave waits 9 s unless ResetTimers draws a new interval.
    /// </summary>
    private float m_heaveTimer = 9f;
    private float m_planTimer;
    /// <summary>
    /// Seconds some rail has been flooded without a break; reset to 0 the moment both are up.
    /// </summary>
    private float m_underFor;
    private float m_heaveLeft;

    public KrakenHold(CleatState[] cleats, DeckList deck)
    {
        Cleats = cleats;
        Deck = deck;
    }

    /// <summary>Move an arm to a phase and cleat, restart its timer, and tell listeners.</summary>
    private void Set(ArmState a, ArmPhase p, int cleat)
    {
        a.Phase = p;
        a.Cleat = cleat;
        a.Timer = 0f;
        // Copied to a local so a listener unsubscribing during the call cannot null it between
        // check and invoke.
        var c = Changed;
        if (c != null) c(a);
    }

    /// <summary>The coil sum the deck feels now: ±0.25 for each held, awake cleat and ±0.3
    /// for the cleat of an active heave.</summary>
    public float ActiveSum()
    {
        float sum = 0f;
        for (int i = 0; i < Cleats.Length; i++)
            if (Cleats[i].Held && Cleats[i].Awake) sum += Cleats[i].Side * Tuning.CoilWeight;
        if (HeaveActive && HeaveArm >= 0 && Arms[HeaveArm].Cleat >= 0)
            sum += Cleats[Arms[HeaveArm].Cleat].Side * Tuning.HeaveWeight;
        return sum;
    }

    /// <summary>The worst absolute sum the deck could reach: the active sum plus the
    /// immediate amount, with every coil still rising or wrapping, a taut heave that has
    /// not started, and the pending amount each added at whichever end it pushes.</summary>
    public float WorstSum(float immediate, float pending)
    {
        // Coils push one way each, so the low and high ends are tracked apart; with side +1 rising
        // at 0.25 and side -1 pending at 0.25 from an active 0.1, the ends are 0.35 and -0.15, and
        // 0.35 is returned.
        float high = ActiveSum() + immediate, low = high, add;
        foreach (var arm in Arms)
            if (arm.Phase == ArmPhase.Rise || arm.Phase == ArmPhase.Wrap)
                if (arm.Cleat >= 0 && !Cleats[arm.Cleat].Held)
                {
                    add = Cleats[arm.Cleat].Side * Tuning.CoilWeight;
                    if (add > 0f) high += add; else low += add;
                }
        if (!HeaveActive && HeaveArm >= 0 && Arms[HeaveArm].Phase == ArmPhase.Taut
            && Arms[HeaveArm].Cleat >= 0)
        {
            add = Cleats[Arms[HeaveArm].Cleat].Side * Tuning.HeaveWeight;
            if (add > 0f) high += add; else low += add;
        }
        if (pending > 0f) high += pending; else low += pending;
        return Mathf.Max(Mathf.Abs(high), Mathf.Abs(low));
    }

    /// <summary>Whether one more coil on a side still keeps that rail off the flood band.</summary>
    public bool RoomOnRail(int side, int leaving)
    {
        return AfterPullFits(side, 1, leaving);
    }

    /// <summary>Whether a side's held and pending coils, with the added ones and without the
    /// leaving ones, less the opposite side's held coils beyond the first, stay under 0.5.</summary>
    public bool AfterPullFits(int side, int add, int leaving)
    {
        int sameSide = HeldCoils(side) + PendingCoils(side) + add - leaving;
        int opposite = HeldCoils(-side);
        // The first opposite coil is not subtracted. Example: three coils here and two opposite
        // give (3 - 1) * 0.25 - 0.2 = 0.3, which fits; four and none give 0.8, which does not.
        return (sameSide - Mathf.Max(opposite - 1, 0)) * Tuning.CoilWeight - 0.2f < 0.5f;
    }

    /// <summary>Held, awake cleats on a side.</summary>
    public int HeldCoils(int side)
    {
        int n = 0;
        for (int i = 0; i < Cleats.Length; i++)
            if (Cleats[i].Side == side && Cleats[i].Held && Cleats[i].Awake) n++;
        return n;
    }

    /// <summary>Coils a hand is already committed to (wrapping or rising) on a side.</summary>
    public int PendingCoils(int side)
    {
        int n = 0;
        foreach (var a in Arms)
            if (a.Phase == ArmPhase.Rise || a.Phase == ArmPhase.Wrap)
                if (a.Cleat >= 0 && !Cleats[a.Cleat].Held && Cleats[a.Cleat].Side == side)
                    n++;
        return n;
    }

    /// <summary>A pull may be made only while no rail is under and the worst sum keeps two
    /// tenths below 0.8.</summary>
    public bool Allowed(float immediate, float pending)
    {
        // Example: worst sum 0.55 gives 0.75, allowed; 0.6 gives exactly 0.8 and is refused.
        return !Deck.AnyUnder && WorstSum(immediate, pending) + 0.2f < 0.8f;
    }

    /// <summary>Whether taking the coil off this cleat keeps the other side off the flood band.</summary>
    public bool PullFrees(int cleat)
    {
        int side = Cleats[cleat].Side;
        int opposite = HeldCoils(-side) + PendingCoils(-side);
        int remaining = HeldCoils(side) - 1;
        // Pending coils count only on the side that would gain the lean, not on the side losing a
        // coil.
        return (opposite - remaining) * Tuning.CoilWeight - 0.2f < 0.5f;
    }

    /// <summary>Whether an arm is reaching for or holding this cleat.</summary>
    public bool IsTargeted(int cleat)
    {
        foreach (var a in Arms)
            if (a.Cleat == cleat && a.Phase != ArmPhase.Free && a.Phase != ArmPhase.Whip)
                return true;
        return false;
    }

    /// <summary>Send a free arm rising toward a cleat, if the deck can take the coil.</summary>
    public bool TryWrap(ArmState a, int cleat)
    {
        // Only a free arm may start, and a cleat gets at most one busy arm.
        if (a.Phase != ArmPhase.Free || cleat < 0 || !Cleats[cleat].Awake || Cleats[cleat].Held || IsTargeted(cleat))
            return false;
        if (!Allowed(0f, Cleats[cleat].Side * Tuning.CoilWeight) || !RoomOnRail(Cleats[cleat].Side, 0))
            return false;
        Set(a, ArmPhase.Rise, cleat);
        return true;
    }

    /// <summary>Free the arm's cleat if it holds it, end its heave, and whip it off.</summary>
    private void Release(ArmState a)
    {
        int cleat = a.Cleat;
        // The cleat is cleared only if this arm is its holder, so a cleat held by anything else or
        // by another arm is left alone.
        if (cleat >= 0 && Cleats[cleat].Holder == Holder.Arm && Cleats[cleat].HolderId == a.Id)
        {
            Cleats[cleat].Holder = Holder.None;
            Cleats[cleat].Blows = 0;
        }
        if (HeaveArm == a.Id)
        {
            HeaveArm = -1;
            HeaveActive = false;
        }
        // The cleat is kept so the whip-off can be shown at the cleat it left.
        Set(a, ArmPhase.Whip, cleat);
    }

    /// <summary>Whip off every arm busy at a cleat.</summary>
    public void LetGo(int cleat)
    {
        foreach (var a in Arms)
            if (a.Cleat == cleat && a.Phase != ArmPhase.Free && a.Phase != ArmPhase.Whip)
                Release(a);
    }

    /// <summary>Whip off every busy arm.</summary>
    public void LetGoAll()
    {
        foreach (var a in Arms)
            if (a.Phase != ArmPhase.Free && a.Phase != ArmPhase.Whip)
                Release(a);
    }

    public void ResetTimers()
    {
        m_planTimer = Tuning.HoldPlanEvery;
        // The plan runs 2 s after a reset, the heave 9 to 11 s after.
        m_heaveTimer = Range(Tuning.HeaveMin, Tuning.HeaveMax);
    }

    /// <summary>Advance the arms and the heave, and plan and heave on their timers while enabled.</summary>
    public void Step(float dt)
    {
        foreach (var a in Arms)
            StepArm(a, dt);

        if (HeaveActive)
        {
            m_heaveLeft -= dt;
            if (m_heaveLeft <= 0f)
            {
                HeaveActive = false;
                // A heave arm already released has HeaveArm set to -1 and yields null here.
                ArmState arm = HeaveArm >= 0 ? Arms[HeaveArm] : null;
                HeaveArm = -1;
                if (arm != null && arm.Phase == ArmPhase.Taut)
                    Set(arm, ArmPhase.Hold, arm.Cleat);
            }
        }

        // Counted even while disabled, so Riding's wait covers all time under.
        m_underFor = Deck.AnyUnder ? m_underFor + dt : 0f;
        // When disabled, arms and heave still run out; only new plans and heaves stop.
        if (!Enabled) return;

        m_planTimer -= dt;
        if (m_planTimer <= 0f)
        {
            m_planTimer = Tuning.HoldPlanEvery;
            Plan();
        }

        m_heaveTimer -= dt;
        if (m_heaveTimer <= 0f)
            m_heaveTimer = TryHeave() ? Range(Tuning.HeaveMin, Tuning.HeaveMax) : 1f;
    }

    private void StepArm(ArmState a, float dt)
    {
        a.Timer += dt;
        switch (a.Phase)
        {
            case ArmPhase.Rise:
                if (a.Timer >= RiseTime)
                    Set(a, ArmPhase.Wrap, a.Cleat);
                break;
            case ArmPhase.Wrap:
                if (a.Timer < ClampTime) break;
                CleatState c = Cleats[a.Cleat];
                // The deck is checked again at the clamp, since it may have moved during rise and
                // wrap; a coil that no longer fits whips off unheld.
                if (c.Awake && !c.Held && Allowed(0f, 0f) && AfterPullFits(c.Side, 0, 0))
                {
                    c.Holder = Holder.Arm;
                    c.HolderId = a.Id;
                    c.Blows = 0;
                    Set(a, ArmPhase.Hold, a.Cleat);
                }
                else
                    Set(a, ArmPhase.Whip, a.Cleat);
                break;
            case ArmPhase.Taut:
                // The heave starts 0.4 s after the arm goes taut, once only, and only for the arm
                // in HeaveArm.
                if (!HeaveActive && HeaveArm == a.Id && a.Timer >= Tuning.HeaveTelegraph)
                {
                    HeaveActive = true;
                    m_heaveLeft = Tuning.HeaveTime;
                    var started = HeaveStarted;
                    if (started != null) started(a);
                }
                break;
            case ArmPhase.Whip:
                if (a.Timer >= WhipTime)
                {
                    Set(a, ArmPhase.Free, -1);
                    // A freed arm brings the next plan forward to within 0.1 s.
                    m_planTimer = Mathf.Min(m_planTimer, 0.1f);
                }
                break;
        }
    }

    /// <summary>The cleats the arms should hold: up to two on the far side, those already
    /// held first and then the free ones farthest from the hero, plus one on the hero's side,
    /// an arm-held one first, else the one farthest from him.</summary>
    public List<int> Wanted()
    {
        var wanted = new List<int>();
        int far = -HeroSide;
        var held = new List<int>();
        var free = new List<int>();
        for (int i = 0; i < Cleats.Length; i++)
        {
            CleatState c = Cleats[i];
            if (c.Side != far || !c.Awake) continue;
            if (c.Holder == Holder.Arm) held.Add(i);
            else if (c.Holder == Holder.None) free.Add(i);
        }
        // Free far cleats sort farthest from the hero first; equal distances fall back to cleat
        // index so the order is stable.
        free.Sort((x, y) =>
        {
            int byDistance = Mathf.Abs(YOf(y) - HeroY).CompareTo(Mathf.Abs(YOf(x) - HeroY));
            return byDistance != 0 ? byDistance : x.CompareTo(y);
        });
        // Already held cleats fill the two far slots first, so arms are not moved for no gain.
        foreach (int i in held)
            if (wanted.Count < 2) wanted.Add(i);
        foreach (int i in free)
            if (wanted.Count < 2) wanted.Add(i);

        int best = -1;
        float bestDistance = -1f;
        bool bestByArm = false;
        for (int i = 0; i < Cleats.Length; i++)
        {
            CleatState c = Cleats[i];
            if (c.Side != HeroSide || !c.Awake || c.Holder == Holder.Capstan) continue;
            bool byArm = c.Holder == Holder.Arm;
            float distance = Mathf.Abs(YOf(i) - HeroY);
            // An arm-held cleat wins over any unheld one; among equals the farther wins, with a
            // 0.001 margin so near ties keep the earlier cleat.
            if ((byArm && !bestByArm) || (byArm == bestByArm && distance > bestDistance + 0.001f))
            {
                best = i;
                bestDistance = distance;
                bestByArm = byArm;
            }
        }
        if (best >= 0) wanted.Add(best);
        return wanted;
    }

    private static float YOf(int cleat) => Layout.Cleats[cleat].y;

    private void Plan()
    {
        // Unstick runs before Trim and the releases, so a flooded rail is eased before other
        // moves.
        if (Deck.AnyUnder && (HeadAway || (Riding && m_underFor >= Tuning.UpMax[3])))
            Unstick();
        Trim();

        List<int> wanted = Wanted();
        // An arm is kept on an unwanted cleat while it is heaving, struck, at the hero's foothold,
        // or if letting go would break Allowed.
        foreach (var a in Arms)
            if (a.Phase == ArmPhase.Hold && HeaveArm != a.Id && !wanted.Contains(a.Cleat)
                && !Engaged(a.Cleat) && Allowed(-Cleats[a.Cleat].Side * Tuning.CoilWeight, 0f))
                Release(a);

        foreach (var a in Arms)
        {
            if (a.Phase != ArmPhase.Free) continue;
            foreach (int cleat in wanted)
                if (TryWrap(a, cleat)) break;
        }
    }

    /// <summary>On each side that no longer fits, let go of one idle held arm.</summary>
    private void Trim()
    {
        // Side 1 is checked before side -1, and at most one arm lets go per side per plan.
        for (int side = 1; side >= -1; side -= 2)
        {
            if (AfterPullFits(side, 0, 0)) continue;
            foreach (var a in Arms)
                if (a.Phase == ArmPhase.Hold && HeaveArm != a.Id && a.Cleat >= 0 && Cleats[a.Cleat].Side == side
                    && !Engaged(a.Cleat) && Allowed(-side * Tuning.CoilWeight, 0f))
                {
                    Release(a);
                    break;
                }
        }
    }

    /// <summary>If the held coils alone keep the flooded rail down, let go of one idle arm on it.</summary>
    private void Unstick()
    {
        int side = Deck.IsUnder(1) ? 1 : -1;
        float sum = 0f;
        foreach (var c in Cleats)
            if (c.Held && c.Awake) sum += c.Side * side * Tuning.CoilWeight;
        // Lean from held coils alone; with the 0.2 offset it must reach 0.5 (net three coils)
        // before an arm is let go.
        if (sum - 0.2f < 0.5f) return;

        foreach (var a in Arms)
            if (a.Phase == ArmPhase.Hold && HeaveArm != a.Id && a.Cleat >= 0 && Cleats[a.Cleat].Side == side
                && !Engaged(a.Cleat))
            {
                Release(a);
                return;
            }
    }

    /// <summary>A cleat already struck, or one the hero stands at.</summary>
    private bool Engaged(int cleat)
    {
        // A struck cleat is kept so the hero's blows are not lost by the arm leaving.
        return cleat >= 0 && (Cleats[cleat].Blows > 0 || Layout.InFoothold(cleat, new Vector2(HeroX, HeroY)));
    }

    /// <summary>Pull the first held arm on the far side taut, if the deck can take the heave.</summary>
    private bool TryHeave()
    {
        // Only one heave is pending or running at a time.
        if (HeaveArm >= 0) return false;
        int far = -HeroSide;
        foreach (var a in Arms)
            if (a.Phase == ArmPhase.Hold && a.Cleat >= 0 && Cleats[a.Cleat].Side == far)
            {
                // The first far-side held arm decides; if its heave is not allowed, no other arm
                // is tried.
                if (!Allowed(0f, far * Tuning.HeaveWeight)) return false;
                HeaveArm = a.Id;
                Set(a, ArmPhase.Taut, a.Cleat);
                return true;
            }
        return false;
    }
}
