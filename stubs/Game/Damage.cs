// Stand-in for the game's damage model: health, damage sources and hits, damaging effects and the
// data that describes attacks and the effects they spawn.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Who may damage a Health. 0 (Any) puts no limit on the source.</summary>
[Flags]
public enum eAllowedDamageSource
{
    Any = 0,
    /// <summary>Hits owned by the hero.</summary>
    Hero = 1,
    /// <summary>Hits carrying a player (hero or ghost), as opposed to the room's own hazards.</summary>
    Player = 2,
    /// <summary>Hits from a magical weapon.</summary>
    MAGICAL_WEAPON = 4,
}

/// <summary>A float range, drawn from uniformly.</summary>
[Serializable]
public class MinMaxRange
{
    public float Min;
    public float Max;

    public MinMaxRange()
    {
    }

    public MinMaxRange(float value)
    {
        Min = value;
        Max = value;
    }

    public MinMaxRange(float min, float max)
    {
        Min = min;
        Max = max;
    }

    public float GetRandom()
    {
        return Min == Max ? Min : UnityEngine.Random.Range(Min, Max);
    }
}

/// <summary>One named change to a value (a multiplier or an addition).</summary>
public class ValueModifier
{
    public enum eModifierType
    {
        ADD,
        MULTIPLY,
    }

    public string m_name;
    public eModifierType m_type;
    public float m_value;
    public int m_flags;

    public ValueModifier(string name, eModifierType type, float value, int flags)
    {
        m_name = name;
        m_type = type;
        m_value = value;
        m_flags = flags;
    }

    public float Modify(float v)
    {
        return m_type == eModifierType.MULTIPLY ? v * m_value : v + m_value;
    }
}

/// <summary>Modifiers applied in the order they were added.</summary>
public class ValueModifierStack
{
    private readonly List<ValueModifier> m_modifiers = new List<ValueModifier>();

    public void Add(ValueModifier modifier)
    {
        if (modifier != null)
        {
            m_modifiers.Add(modifier);
        }
    }

    public float Modify(float v)
    {
        foreach (ValueModifier m in m_modifiers)
        {
            v = m.Modify(v);
        }
        return v;
    }
}

/// <summary>Where a hit comes from: the object, its owner, the owning player and the damage mods.</summary>
public class DamageSource
{
    public GameObject m_source;
    public GameObject m_sourceOwnerPlayer;
    public PlayerData m_sourcePlayer;
    public int m_attackIndex;
    public int m_effectIndex;
    public ValueModifierStack m_damageMod;
    public bool m_isMagical;

    public DamageSource(GameObject source, GameObject sourceOwner, PlayerData sourcePlayer, int attackIndex,
                        int effectIndex, ValueModifierStack damageMod, bool isMagical)
    {
        m_source = source;
        m_sourceOwnerPlayer = sourceOwner;
        m_sourcePlayer = sourcePlayer;
        m_attackIndex = attackIndex;
        m_effectIndex = effectIndex;
        m_damageMod = damageMod;
        m_isMagical = isMagical;
    }
}

/// <summary>One hit as it reaches a Health.</summary>
public class DamageInfo
{
    public DamageSource m_source;
    public float m_amount;
    public GameObject m_status;
    public float m_stunTime;
    public float m_knockbackMultiplier;
    public bool m_isDamageFromStatus;
    public GameObject m_victim;
    public Vector2 m_direction;
    public Vector2 m_position;
}

/// <summary>
/// Hit points. Damage scales the amount by resistance and vulnerability, caps it per hit, and tells
/// the object (OnDamaged, then OnKilled at zero) and its Player.
/// </summary>
public class Health : MonoBehaviour
{
    [SerializeField] private float m_healthMax = 1f;
    [SerializeField] private eAllowedDamageSource m_allowedDamageSource;
    [SerializeField] private bool m_flashOnHit = true;
    [SerializeField] private float m_spawnInvulnerableTime;
    [SerializeField] private float m_damageResistance = 1f;
    [SerializeField] private float m_vulnerableDamageMult = 1f;
    [SerializeField] private string m_vulnerableState = string.Empty;
    [SerializeField] private float m_maxDamagePerHit;

    private float m_health;
    private float m_damageResistanceFinal = 1f;
    private bool m_vulnerable;
    private float m_invulnerableUntil;
    private readonly HashSet<string> m_invincible = new HashSet<string>();
    private readonly Dictionary<string, float> m_invincibleUntil = new Dictionary<string, float>();
    private readonly List<ValueModifierStack> m_resistanceMods = new List<ValueModifierStack>();

    private void Awake()
    {
        // The maximum is copied once, so it must be set while the object is inactive.
        m_health = m_healthMax;
        m_invulnerableUntil = Time.time + m_spawnInvulnerableTime;
        UpdateResistance();
    }

    public bool IsAlive()
    {
        return m_health > 0f;
    }

    public float GetHealthCurrent()
    {
        return m_health;
    }

    public float GetHealthMax()
    {
        return m_healthMax;
    }

    public float GetHealthRatio()
    {
        return m_healthMax > 0f ? m_health / m_healthMax : 0f;
    }

    public void Heal(float amount)
    {
        if (IsAlive())
        {
            m_health = Mathf.Min(m_healthMax, m_health + amount);
        }
    }

    /// <summary>Sets the health to <paramref name="health"/>, within 0 and the maximum.</summary>
    public void ChangeHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, m_healthMax);
    }

    public void AnimVulnerableOn()
    {
        m_vulnerable = true;
    }

    public void AnimVulnerableOff()
    {
        m_vulnerable = false;
    }

    public bool GetVulnerable()
    {
        return m_vulnerable;
    }

    /// <summary>The resistance that divides each hit, after its modifiers.</summary>
    public float GetDamageResistance()
    {
        return m_damageResistanceFinal;
    }

    /// <summary>What a hit is multiplied by while the body is vulnerable.</summary>
    public float GetVulnerableMultiplier()
    {
        return m_vulnerableDamageMult;
    }

    public void SetMaxDamagePerHit(float max)
    {
        m_maxDamagePerHit = max;
    }

    public void ModifyDamageResistance(ValueModifierStack stack)
    {
        if (stack != null)
        {
            m_resistanceMods.Add(stack);
            UpdateResistance();
        }
    }

    public void StartInvincibility(string reason)
    {
        m_invincible.Add(reason ?? string.Empty);
    }

    /// <summary>Invincibility under <paramref name="reason"/> for <paramref name="time"/> seconds.</summary>
    public void StartInvincibility(string reason, float time)
    {
        m_invincibleUntil[reason ?? string.Empty] = Time.time + time;
    }

    public void StopInvincibility(string reason)
    {
        m_invincible.Remove(reason ?? string.Empty);
        m_invincibleUntil.Remove(reason ?? string.Empty);
    }

    public bool GetInvincible()
    {
        if (m_invincible.Count > 0 || Time.time < m_invulnerableUntil)
        {
            return true;
        }
        foreach (float until in m_invincibleUntil.Values)
        {
            if (Time.time < until)
            {
                return true;
            }
        }
        return false;
    }

    private void UpdateResistance()
    {
        float r = m_damageResistance;
        foreach (ValueModifierStack s in m_resistanceMods)
        {
            r = s.Modify(r);
        }
        m_damageResistanceFinal = r;
    }

    /// <summary>Whether a hit from <paramref name="source"/> may land: alive, not invincible, not its own,
    /// not friendly unless <paramref name="hitFriendly"/>, and from an allowed source.</summary>
    public bool CanDamage(DamageSource source, bool hitFriendly, bool ignoreInvincible)
    {
        if (!IsAlive() || (!ignoreInvincible && GetInvincible()))
        {
            return false;
        }
        if (source == null)
        {
            return true;
        }
        if (source.m_sourceOwnerPlayer != null && source.m_sourceOwnerPlayer == gameObject)
        {
            return false;
        }
        if (!hitFriendly && Teams.SameSide(gameObject, source.m_sourceOwnerPlayer))
        {
            return false;
        }
        if (m_allowedDamageSource == eAllowedDamageSource.Any)
        {
            return true;
        }
        GameObject hero = SystemLevel.GetHeroObject();
        bool ok = false;
        if ((m_allowedDamageSource & eAllowedDamageSource.Hero) != 0)
        {
            ok |= hero != null && source.m_sourceOwnerPlayer == hero;
        }
        if ((m_allowedDamageSource & eAllowedDamageSource.Player) != 0)
        {
            ok |= source.m_sourcePlayer != null;
        }
        if ((m_allowedDamageSource & eAllowedDamageSource.MAGICAL_WEAPON) != 0)
        {
            ok |= source.m_isMagical;
        }
        return ok;
    }

    /// <summary>Damage with no one behind it (a curse, a fall): one hit of <paramref name="amount"/>.</summary>
    public bool DamageNoSource(float amount)
    {
        return Damage(new DamageInfo { m_amount = amount }, true);
    }

    /// <summary>Applies one hit; false when it does not land.</summary>
    public bool Damage(DamageInfo damage, bool hitFriendly)
    {
        if (damage == null || !CanDamage(damage.m_source, hitFriendly, false))
        {
            return false;
        }
        float amount = damage.m_amount / Mathf.Max(0.0001f, m_damageResistanceFinal);
        if (m_vulnerable)
        {
            amount *= m_vulnerableDamageMult;
        }
        if (m_maxDamagePerHit > 0f)
        {
            amount = Mathf.Min(amount, m_maxDamagePerHit);
        }
        damage.m_amount = amount;
        damage.m_victim = gameObject;
        m_health = Mathf.Max(0f, m_health - amount);

        Player player = GetComponent<Player>();
        if (player != null && damage.m_stunTime > 0f && m_health > 0f)
        {
            player.Stun(damage.m_stunTime, false);
        }
        gameObject.SendMessage("OnDamaged", damage, SendMessageOptions.DontRequireReceiver);
        if (m_health <= 0f)
        {
            gameObject.SendMessage("OnKilled", damage, SendMessageOptions.DontRequireReceiver);
            if (player != null)
            {
                player.Die(damage);
            }
        }
        return true;
    }
}

/// <summary>Which side an object fights on: the hero's, or the dungeon's.</summary>
internal static class Teams
{
    public static bool IsHeroSide(GameObject go)
    {
        GameObject hero = SystemLevel.GetHeroObject();
        return hero != null && go != null && go == hero;
    }

    public static bool SameSide(GameObject a, GameObject b)
    {
        // An effect without an owner belongs to the dungeon, as do all monsters and traps.
        return IsHeroSide(a) == IsHeroSide(b);
    }
}

/// <summary>
/// One contact rule of a damaging effect: the solids it touches by layer, whether it hits friends,
/// and whether a contact ends the effect.
/// </summary>
[Serializable]
public class ContactData
{
    public LayerMask m_layerMask;
    public bool m_hitFriendly;
    public bool m_destroyOnHit;
}

/// <summary>
/// A damaging effect. While its collision is on it hits every Health whose colliders overlap its
/// own, once per Health or again every m_damageRate seconds.
/// </summary>
public class DamageEffect : MonoBehaviour
{
    [SerializeField] private float m_damage = 1f;
    [SerializeField] private float m_damageRate;
    [SerializeField] private float m_knockbackMultiplier = 1f;
    [SerializeField] private float m_stunTime;
    [SerializeField] private bool m_nullifyable = true;
    [SerializeField] private bool m_hitFriendly;
    [SerializeField] private bool m_collisionOnAtStart = true;
    public bool m_destroyOnHit;
    [SerializeField] private Status m_status;
    [SerializeField] private float m_statusChance;
    // A magical weapon's effect: its hits come from a magical source.
    [SerializeField] private bool m_magical;
    public DamageEffectData[] m_spawnOnHit = new DamageEffectData[0];
    /// <summary>How the effect acts on contact; any entry may add friendly hits or the end on a hit.</summary>
    public List<ContactData> m_contactData = new List<ContactData> { new ContactData() };

    private DamageSource m_damageSource;
    private bool m_collisionOn;
    private readonly Dictionary<int, float> m_lastHit = new Dictionary<int, float>();

    private void Awake()
    {
        m_collisionOn = m_collisionOnAtStart;
    }

    /// <summary>Constants.MSG_SETSPAWNER: who this effect's hits belong to.</summary>
    private void MsgSetSpawner(DamageSource source)
    {
        m_damageSource = source;
    }

    public void AnimDamageOn()
    {
        m_collisionOn = true;
    }

    public void AnimDamageOff()
    {
        m_collisionOn = false;
    }

    private void Update()
    {
        if (!m_collisionOn || SystemTime.Paused)
        {
            return;
        }
        GameObject owner = m_damageSource != null ? m_damageSource.m_sourceOwnerPlayer : null;
        HashSet<int> done = new HashSet<int>();
        foreach (Collider mine in GetComponentsInChildren<Collider>())
        {
            if (mine == null || !mine.enabled)
            {
                continue;
            }
            Bounds b = mine.bounds;
            foreach (Collider other in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, ~0,
                                                           QueryTriggerInteraction.Collide))
            {
                if (other == null || other.transform.IsChildOf(transform))
                {
                    continue;
                }
                Health h = other.GetComponentInParent<Health>();
                if (h == null && !other.isTrigger && EndsOnContact(other.gameObject.layer))
                {
                    ExtentionsMethodsPool.Despawn(gameObject);
                    return;
                }
                if (h == null || !done.Add(h.GetInstanceID()) || (owner != null && h.gameObject == owner))
                {
                    continue;
                }
                Hit(h);
                if (!this)
                {
                    return;
                }
            }
        }
    }

    /// <summary>Whether touching a solid on <paramref name="layer"/> ends the effect, by its contact data.</summary>
    private bool EndsOnContact(int layer)
    {
        foreach (ContactData c in m_contactData)
        {
            if (c != null && c.m_destroyOnHit && (c.m_layerMask.value & (1 << layer)) != 0)
            {
                return true;
            }
        }
        return false;
    }

    private void Hit(Health h)
    {
        int id = h.GetInstanceID();
        float last;
        if (m_lastHit.TryGetValue(id, out last) && (m_damageRate <= 0f || Time.time - last < m_damageRate))
        {
            return;
        }
        DamageSource src = m_damageSource ?? new DamageSource(gameObject, null, null, -1, -1, null, false);
        src.m_isMagical |= m_magical;
        float amount = src.m_damageMod != null ? src.m_damageMod.Modify(m_damage) : m_damage;
        DamageInfo info = new DamageInfo
        {
            m_source = src,
            m_amount = amount,
            m_stunTime = m_stunTime,
            m_knockbackMultiplier = m_knockbackMultiplier,
            m_position = transform.position,
            m_direction = (Vector2)(h.transform.position - transform.position),
        };
        bool friendly = m_hitFriendly, destroy = m_destroyOnHit;
        foreach (ContactData c in m_contactData ?? new List<ContactData>())
        {
            friendly |= c != null && c.m_hitFriendly;
            destroy |= c != null && c.m_destroyOnHit;
        }
        if (h.Damage(info, friendly))
        {
            m_lastHit[id] = Time.time;
            PlayerStatusManager statuses = h.GetComponent<PlayerStatusManager>();
            if (m_status != null && statuses != null && h.IsAlive() && UnityEngine.Random.value < m_statusChance)
            {
                statuses.AddStatus(m_status);
            }
            // The effect and the one it belongs to both hear of the contact.
            gameObject.SendMessage("MsgOnAttackContact", info, SendMessageOptions.DontRequireReceiver);
            GameObject owner = src.m_sourceOwnerPlayer;
            if (owner != null && owner != gameObject)
            {
                owner.SendMessage("MsgOnAttackContact", info, SendMessageOptions.DontRequireReceiver);
            }
            if (destroy)
            {
                ExtentionsMethodsPool.Despawn(gameObject);
            }
        }
    }
}

/// <summary>
/// A spawned visual: a random start offset, an optional default clip, and a lifetime (a fixed time
/// or the end of its clip).
/// </summary>
public class Effect : MonoBehaviour
{
    [SerializeField] private float m_destroyAfterTime;
    [SerializeField] private bool m_destroyOnAnimEnd;
    [SerializeField] private bool m_canFlip = true;
    [SerializeField] private bool m_freeRotate = true;
    [SerializeField] private MinMaxRange m_startAngle = new MinMaxRange(0f);
    [SerializeField] private MinMaxRange m_offsetX = new MinMaxRange(0f);
    [SerializeField] private MinMaxRange m_offsetY = new MinMaxRange(0f);
    [SerializeField] private MinMaxRange m_startFrame = new MinMaxRange(0f);
    [SerializeField] private exSpriteAnimClip m_animationDefault;
    [SerializeField] private List<AnimAngle> m_angleAnimations = new List<AnimAngle>();
    [SerializeField] private GameObject m_spawnOnDestroy;
    [SerializeField] private GameObject m_alsoSpawn;

    private float m_age;
    private bool m_animStarted;

    private void Start()
    {
        Vector3 p = transform.position;
        float dx = m_offsetX != null ? m_offsetX.GetRandom() : 0f;
        float dy = m_offsetY != null ? m_offsetY.GetRandom() : 0f;
        transform.position = new Vector3(p.x + dx, p.y + dy, p.z);
        if (!m_freeRotate)
        {
            // An effect that may not turn is drawn upright, whatever it was spawned with.
            transform.rotation = Quaternion.identity;
        }
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        exSpriteAnimClip clip = m_animationDefault;
        float best = float.MaxValue;
        foreach (AnimAngle a in m_angleAnimations ?? new List<AnimAngle>())
        {
            // The clip drawn for the angle nearest the effect's turn wins over the default.
            float d = a != null && a.m_animation != null ? Mathf.Abs(Mathf.DeltaAngle(a.m_angle, transform.eulerAngles.z)) : float.MaxValue;
            if (d < best)
            {
                best = d;
                clip = a.m_animation;
            }
        }
        if (anim != null && clip != null)
        {
            anim.Play(clip);
        }
        m_animStarted = anim != null && anim.IsPlaying();
        if (m_alsoSpawn != null)
        {
            ExtentionsMethodsPool.Spawn(m_alsoSpawn, transform.position, transform.rotation);
        }
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        bool end = m_destroyAfterTime > 0f && m_age >= m_destroyAfterTime;
        if (!end && m_destroyOnAnimEnd && m_animStarted)
        {
            exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
            end = anim == null || !anim.IsPlaying();
        }
        if (end)
        {
            if (m_spawnOnDestroy != null)
            {
                ExtentionsMethodsPool.Spawn(m_spawnOnDestroy, transform.position, transform.rotation);
            }
            ExtentionsMethodsPool.Despawn(gameObject);
        }
    }
}

/// <summary>A clip an effect plays when it is turned to about this angle.</summary>
[Serializable]
public class AnimAngle
{
    public float m_angle;
    public exSpriteAnimClip m_animation;
}

/// <summary>
/// Moves a spawned projectile: it sets off along its facing at its speed and keeps its velocity;
/// on a collider of its layer mask the velocity turns back along that axis, kept by the bounce share.
/// </summary>
public class ParticleMotion : MonoBehaviour
{
    [SerializeField] private MinMaxRange m_speed = new MinMaxRange(0f);
    [SerializeField] private float m_accelleration;
    [SerializeField] private MinMaxRange m_speedMax = new MinMaxRange(0f);
    [SerializeField] private GameObject m_trailObject;
    [SerializeField] private float m_bounce;
    [SerializeField] private LayerMask m_layerMask;

    private Vector2 m_velocity;
    private float m_topSpeed;

    private void Start()
    {
        m_velocity = (Vector2)transform.right * (m_speed != null ? m_speed.GetRandom() : 0f);
        m_topSpeed = m_speedMax != null ? m_speedMax.GetRandom() : 0f;
    }

    /// <summary>Turns the projectile to move along <paramref name="direction"/>.</summary>
    public void SetDirection(Vector2 direction)
    {
        if (direction.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
            m_velocity = direction.normalized * m_velocity.magnitude;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_accelleration != 0f)
        {
            float speed = m_velocity.magnitude + m_accelleration * dt;
            if (m_topSpeed > 0f)
            {
                speed = Mathf.Min(speed, m_topSpeed);
            }
            m_velocity = (m_velocity.sqrMagnitude > 0f ? m_velocity.normalized : (Vector2)transform.right) * speed;
        }
        Vector3 p = transform.position;
        if (m_layerMask.value != 0)
        {
            if (m_velocity.x != 0f && Solid(p + new Vector3(m_velocity.x * dt, 0f, 0f)))
            {
                m_velocity.x = -m_velocity.x * m_bounce;
            }
            if (m_velocity.y != 0f && Solid(p + new Vector3(m_velocity.x * dt, m_velocity.y * dt, 0f)))
            {
                m_velocity.y = -m_velocity.y * m_bounce;
            }
        }
        transform.position = p + new Vector3(m_velocity.x * dt, m_velocity.y * dt, 0f);
    }

    private bool Solid(Vector3 at)
    {
        return Physics.CheckSphere(new Vector3(at.x, at.y, 0f), 2f, m_layerMask.value, QueryTriggerInteraction.Ignore);
    }
}

/// <summary>How a bot uses an attack: the distance band it attacks from.</summary>
[Serializable]
public class BotAttackData
{
    public float m_rangeInner;
    public float m_rangeOuter;
}

/// <summary>One attack of a player or a trap: its clip, sound, cooldown and movement while attacking.</summary>
[Serializable]
public class AttackData
{
    public exSpriteAnimClip m_animationFront;
    public AudioCue m_sound;
    public float m_cooldown;
    public float m_moveInputRatioMin;
    public float m_moveInputRatioMax;
    public float m_pushOnContact;
    public bool m_stopOnContact;
    public BotAttackData m_botData = new BotAttackData();
}

/// <summary>An effect an attack spawns: the object, where it appears and how it follows its owner.</summary>
[Serializable]
public class DamageEffectData
{
    public enum eSpawnPoint
    {
        Auto,
        Entity,
        SpawnNode,
    }

    public GameObject m_object;
    public bool m_attach;
    public bool m_detatchOnAnimEnd;
    public bool m_destroyOnAnimEnd;
    public MinMaxRange m_offsetX = new MinMaxRange(0f);
    public MinMaxRange m_offsetY = new MinMaxRange(0f);
    public bool m_rotateOffsetX;
    public eSpawnPoint m_spawnPoint = eSpawnPoint.Auto;
}

/// <summary>
/// Runs the attacks of a player or a trap: cooldowns, the attack clip, and the spawn of the attack's
/// effects when the clip's AnimAttack event fires.
/// </summary>
public class Attacks : MonoBehaviour
{
    [SerializeField] private int m_attackEffectDelayId = -1;
    [SerializeField] private float m_attackEffectDelayTimer;

    private int m_currAttack = -1;
    private bool m_currAttackSpawnedEffect;
    private bool m_cooldownOverride;
    private float m_cooldownUntil;
    private ValueModifierStack m_damageMods;

    /// <summary>The attack and effect lists of the owner (a Player or a PropTrap).</summary>
    private List<AttackData> OwnerAttacks()
    {
        Player p = GetComponent<Player>();
        if (p != null)
        {
            return p.GetAttacks();
        }
        PropTrap t = GetComponent<PropTrap>();
        return t != null ? t.GetAttacks() : null;
    }

    private List<DamageEffectData> OwnerEffects()
    {
        Player p = GetComponent<Player>();
        if (p != null)
        {
            return p.GetAttackDamageEffects();
        }
        PropTrap t = GetComponent<PropTrap>();
        return t != null ? t.GetAttackDamageEffects() : null;
    }

    public bool GetHasCurrAttackSpawnedEffect()
    {
        return m_currAttackSpawnedEffect;
    }

    /// <summary>With the override on, the next attack ignores its cooldown; off clears the running one.</summary>
    public void SetAttackCooldownOverride(bool on)
    {
        m_cooldownOverride = on;
        if (!on)
        {
            m_cooldownUntil = 0f;
        }
    }

    public bool CanAttack(bool ignoreCooldown)
    {
        return ignoreCooldown || m_cooldownOverride || Time.time >= m_cooldownUntil;
    }

    /// <summary>Starts attack <paramref name="index"/>: plays its clip and starts its cooldown.</summary>
    public bool StartAttack(int index)
    {
        List<AttackData> list = OwnerAttacks();
        if (list == null || index < 0 || index >= list.Count || list[index] == null || !CanAttack(false))
        {
            return false;
        }
        AttackData a = list[index];
        m_currAttack = index;
        m_currAttackSpawnedEffect = false;
        m_attackEffectDelayId = -1;
        m_attackEffectDelayTimer = 0f;
        m_cooldownUntil = Time.time + a.m_cooldown;
        // A body plays the attack's clip; a trap plays its Action state's clip instead.
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        if (anim != null && a.m_animationFront != null && GetComponent<Player>() != null)
        {
            anim.Play(a.m_animationFront);
        }
        if (a.m_sound != null)
        {
            SystemAudio.Play(a.m_sound, transform);
        }
        return true;
    }

    public void EndAttack()
    {
        m_currAttack = -1;
    }

    /// <summary>Seconds until the next attack may start; 0 when ready.</summary>
    public float GetCooldownLeft()
    {
        return m_cooldownOverride ? 0f : Mathf.Max(0f, m_cooldownUntil - Time.time);
    }

    /// <summary>Clip event: spawns effect <paramref name="index"/> of the owner's attack effects.</summary>
    private void AnimAttack(int index)
    {
        SpawnEffect(index);
    }

    /// <summary>Spawns effect <paramref name="index"/> at the owner's spawn node, aimed along its facing.</summary>
    public GameObject SpawnEffect(int index)
    {
        List<DamageEffectData> list = OwnerEffects();
        if (list == null || index < 0 || index >= list.Count || list[index] == null || list[index].m_object == null)
        {
            return null;
        }
        DamageEffectData d = list[index];
        float angle = AimAngle();
        Vector2 node = SpawnNode();
        float ox = d.m_offsetX != null ? d.m_offsetX.GetRandom() : 0f;
        float oy = d.m_offsetY != null ? d.m_offsetY.GetRandom() : 0f;
        Vector2 off = new Vector2(ox, oy);
        PropTrap trap = GetComponent<PropTrap>();
        if (trap != null ? trap.GetAllowEffectRotate(index) : d.m_rotateOffsetX)
        {
            // Only the x offset turns with the aim, so x runs along the attack direction; y stays
            // a plain upward offset.
            float r = angle * Mathf.Deg2Rad;
            off = new Vector2(ox * Mathf.Cos(r), ox * Mathf.Sin(r) + oy);
        }
        Vector3 p = transform.position;
        Vector3 at = new Vector3(p.x + node.x + off.x, p.y + node.y + off.y, p.z);
        GameObject fx = ExtentionsMethodsPool.SpawnBegin(d.m_object, at, Quaternion.Euler(0f, 0f, angle));
        if (fx == null)
        {
            return null;
        }
        if (d.m_attach)
        {
            fx.transform.SetParent(transform, true);
        }
        Player player = GetComponent<Player>();
        PlayerData pd = player != null ? player.GetPlayerData() : trap != null ? trap.GetAttackSpawnerPlayer() : null;
        GameObject owner = player != null ? gameObject : pd != null ? pd.GameObject : gameObject;
        ValueModifierStack mods = trap != null ? trap.GetDamageModifierStack() : m_damageMods;
        fx.SendMessage(Constants.MSG_SETSPAWNER, new DamageSource(fx, owner, pd, m_currAttack, index, mods, false),
                       SendMessageOptions.DontRequireReceiver);
        ExtentionsMethodsPool.SpawnFinalize(fx);
        m_currAttackSpawnedEffect = true;
        gameObject.SendMessage("MsgOnObjectSpawn", fx, SendMessageOptions.DontRequireReceiver);
        return fx;
    }

    private float AimAngle()
    {
        PropTrap trap = GetComponent<PropTrap>();
        if (trap != null)
        {
            return trap.GetFaceRotation(-1).eulerAngles.z;
        }
        return transform.localScale.x < 0f ? 180f : 0f;
    }

    private Vector2 SpawnNode()
    {
        Player player = GetComponent<Player>();
        if (player != null)
        {
            Vector2 n = player.GetAttackSpawnNode();
            return transform.localScale.x < 0f ? new Vector2(-n.x, n.y) : n;
        }
        PropTrap trap = GetComponent<PropTrap>();
        return trap != null ? trap.GetAttackSpawnNode() : Vector2.zero;
    }
}
