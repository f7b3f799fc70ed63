namespace KrakenBoss;

/// <summary>One cleat's shared state.</summary>
internal sealed class CleatState
{
    public int Index;
    /// <summary>The deck side the cleat pulls, -1 or 1.</summary>
    public int Side;
    /// <summary>
    /// A sleeping cleat adds no coil and cannot be held by an arm.
    /// </summary>
    public bool Awake;
    /// <summary>Whether anything holds the cleat.</summary>
    public bool Held => Holder != Holder.None;
    public Holder Holder;
    /// <summary>When Holder is Arm: the ArmState.Id that holds it.</summary>
    public int HolderId;
    /// <summary>
    /// Strikes on the pin since it was last taken; reset when an arm takes or lets go of it.
    /// </summary>
    public int Blows;
    public float LastBlow;
}
