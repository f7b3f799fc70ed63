// Stand-in for the game's statuses: the Status component of a status prefab (a slow, a poison, ...),
// the player modifiers it carries while it is on a body, and the colour swaps it draws with.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A status on a body. A copy of the status prefab is put on the body by PlayerStatusManager.AddStatus;
/// it lasts m_duration seconds (0: until removed), and while on it its HeroSpeed modifiers scale the
/// body's top speed.
/// </summary>
public class Status : MonoBehaviour
{
    public string m_class;
    public float m_duration;
    public bool m_stacks;
    public bool m_nextEncounterOnly;
    public bool m_removeOnDamaged;
    public bool m_affectsNonPlayers;
    public float m_damage;
    public float m_damageRate;
    public float m_bloodPerSecToSource;
    public DamageEffectData m_damageEffect;
    public bool m_preventAttack;
    public bool m_preventMove;
    public List<PlayerModifier> m_modifiers = new List<PlayerModifier>();
    public DamageEffectData[] m_effects = new DamageEffectData[0];
    public DamageEffectData m_effectOnRemove;
    public Color m_tintColour;
    public float m_tintFlashTime;
    public exSpriteAnimClip m_gainStatusAnim;
    public exSpriteAnimClip m_idleAnim;
    public exSpriteAnimClip m_runAnim;
    public exSpriteAnimClip m_knockbackAnim;
    public exSpriteAnimClip m_unityIdleAnim;
    public exSpriteAnimClip m_unityRunAnim;
    public ColorSwap[] m_colorSwap = new ColorSwap[0];
    public int m_animPriority;
    public bool m_botShouldRunAway;

    private float m_age;

    /// <summary>Starts the status over (a status that does not stack is refreshed by a second one).</summary>
    internal void Restart()
    {
        m_age = 0f;
    }

    /// <summary>The product of this status's HeroSpeed multipliers.</summary>
    internal float SpeedMultiplier()
    {
        float m = 1f;
        foreach (PlayerModifier mod in m_modifiers ?? new List<PlayerModifier>())
        {
            if (mod != null && mod.m_modify == PlayerModifier.eType.HeroSpeed
                && mod.m_type == ValueModifier.eModifierType.MULTIPLY)
            {
                m *= mod.m_value;
            }
        }
        return m;
    }

    private void Update()
    {
        if (SystemTime.Paused || m_duration <= 0f)
        {
            return;
        }
        m_age += Time.deltaTime;
        if (m_age >= m_duration)
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>A change a status makes to a player's value while it is on.</summary>
[Serializable]
public class PlayerModifier
{
    public enum eType
    {
        HeroSpeed,
    }

    public eType m_modify;
    public ValueModifier.eModifierType m_type;
    public float m_value;
    public float m_priority;
}

/// <summary>A palette swap a status draws its body with; the stand-in draws nothing.</summary>
[Serializable]
public class ColorSwap
{
}
