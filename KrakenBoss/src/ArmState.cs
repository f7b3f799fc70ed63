namespace KrakenBoss;

/// <summary>One Kraken arm's position in the attack loop.</summary>
internal sealed class ArmState
{
    /// <summary>
    /// Matches the arm's index in KrakenHold.Arms and the HolderId written on a cleat it holds.
    /// </summary>
    public int Id;
    public ArmPhase Phase;
    /// <summary>Seconds in the current phase.</summary>
    public float Timer;
    /// <summary>The cleat this arm is reaching for or holding; -1 when it has none.</summary>
    public int Cleat = -1;
}
