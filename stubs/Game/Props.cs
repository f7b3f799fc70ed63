// Stand-in for the game's props: things a player works (traps that ghosts inhabit and fire, fodder
// a ghost possesses), the clip-driven state machine of a trap, and the bots that work them.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A thing in a room a player can act on.</summary>
public class Prop : MonoBehaviour
{
    /// <summary>Whether <paramref name="actioner"/> may act on this prop now.</summary>
    public virtual bool GetCanAction(PlayerData actioner, bool entering)
    {
        return isActiveAndEnabled;
    }
}

/// <summary>The data traps and fodder of one kind share: the prompt shown over a free one.</summary>
public class PropTrapData : ScriptableObject
{
    public GameObject m_actionableIndicator;
}

/// <summary>A monster prop a ghost can possess.</summary>
public class PropFodder : Prop
{
    [SerializeField] private PropTrapData m_sharedData;
    [SerializeField] private float m_actionableIndicatorOffset = 24f;

    private PlayerData m_possessor;
    private bool m_actionEnabled = true;

    public override bool GetCanAction(PlayerData actioner, bool entering)
    {
        return base.GetCanAction(actioner, entering) && m_actionEnabled && m_possessor == null;
    }

    /// <summary>A player acts on the fodder: its ghost possesses it, and its stick moves the body until it is let go.</summary>
    public bool OnAction(Player actioner)
    {
        PlayerData data = actioner != null ? actioner.GetPlayerData() : null;
        if (data == null || !GetCanAction(data, true))
        {
            return false;
        }
        m_possessor = data;
        SendMessage("OnInhabitAI", data, SendMessageOptions.DontRequireReceiver);
        return true;
    }

    public bool GetInhabited()
    {
        return m_possessor != null;
    }

    public PlayerData GetInhabitingPlayerData()
    {
        return m_possessor;
    }

    /// <summary>Switches action off and lets the possessor go.</summary>
    public void DisableAction()
    {
        m_actionEnabled = false;
        if (m_possessor != null)
        {
            m_possessor = null;
            SendMessage("OnUninhabitAI", SendMessageOptions.DontRequireReceiver);
        }
    }

    public void EnableAction()
    {
        m_actionEnabled = true;
    }
}

/// <summary>
/// A trap a ghost inhabits. Its AnimStateMachine runs Inactive, Activate, Active, Action and
/// Deactivate; pressing in Active starts the attack and the Action state, whose clip's AnimAttack
/// event spawns the attack effects.
/// </summary>
public class PropTrap : Prop
{
    [SerializeField] private List<AttackData> m_attacks = new List<AttackData>();
    [SerializeField] private List<DamageEffectData> m_attackDamageEffects = new List<DamageEffectData>();
    [SerializeField] private float m_attackAngleInitial;
    [SerializeField] private float[] m_attackAnglesList = new float[0];
    [SerializeField] private bool m_freeRotate;
    [SerializeField] private bool m_lockAngleWhileAttackActive;
    [SerializeField] private Vector2 m_attackAngleRange;
    [SerializeField] private float m_attackAngleRangeFrame;
    [SerializeField] private bool m_useDirectionIndicator = true;
    [SerializeField] private bool m_allowEnterWhileDisabled;
    [SerializeField] private bool m_exitTrapAfterAttack;
    [SerializeField] private GameObject m_actionableIndicator;
    [SerializeField] private float m_actionableIndicatorOffset = 24f;
    [SerializeField] private PropTrapData m_sharedData;
    [SerializeField] private GameObject m_directionIndicator;
    [SerializeField] private Vector2 m_attackSpawnNode;
    [SerializeField] private Vector2 m_exitOffset;

    private Player m_actioner;
    private PlayerData m_inhabitant;
    private Quaternion m_attackRot = Quaternion.identity;
    private bool m_actionEnabled = true;
    private ValueModifierStack m_damageModOverride;

    private void Awake()
    {
        m_attackRot = Quaternion.Euler(0f, 0f, m_attackAngleInitial);
    }

    public override bool GetCanAction(PlayerData actioner, bool entering)
    {
        if (!base.GetCanAction(actioner, entering))
        {
            return false;
        }
        if (m_inhabitant != null && m_inhabitant != actioner)
        {
            return false;
        }
        return m_actionEnabled || (entering && m_allowEnterWhileDisabled);
    }

    /// <summary>A ghost enters: the trap becomes its body until ReleasePlayer.</summary>
    public bool Enter(Player actioner)
    {
        return OnAction(actioner);
    }

    /// <summary>A player acts on the trap: it enters, and the trap becomes its body until ReleasePlayer.</summary>
    public bool OnAction(Player actioner)
    {
        PlayerData data = actioner != null ? actioner.GetPlayerData() : null;
        if (actioner == null || !GetCanAction(data, true))
        {
            return false;
        }
        m_actioner = actioner;
        m_inhabitant = data;
        SetState("Activate");
        return true;
    }

    /// <summary>The inhabitant presses attack: in Active with the attack ready, the trap fires.</summary>
    public bool Action()
    {
        AnimStateMachine states = GetComponent<AnimStateMachine>();
        Attacks attacks = GetAttackComponent();
        if (m_inhabitant == null || !m_actionEnabled || states == null || states.GetStateName() != "Active"
            || attacks == null || !attacks.StartAttack(0))
        {
            return false;
        }
        states.SetState("Action");
        return true;
    }

    /// <summary>The inhabitant leaves (m_actioner stays as it was).</summary>
    public void ReleasePlayer()
    {
        if (m_inhabitant == null)
        {
            return;
        }
        m_inhabitant = null;
        SetState("Deactivate");
    }

    public bool GetInhabited()
    {
        return m_inhabitant != null;
    }

    public PlayerData GetInhabitingPlayerData()
    {
        return m_inhabitant;
    }

    /// <summary>The player who last acted on the trap; it stays after the player leaves.</summary>
    public Player GetActioner()
    {
        return m_actioner;
    }

    /// <summary>The player the trap's attack effects are credited to.</summary>
    public PlayerData GetAttackSpawnerPlayer()
    {
        return m_inhabitant;
    }

    /// <summary>Whether effect <paramref name="forEffectId"/> turns with the aim.</summary>
    public bool GetAllowEffectRotate(int forEffectId)
    {
        return forEffectId >= 0 && forEffectId < m_attackDamageEffects.Count && m_attackDamageEffects[forEffectId] != null
            && m_attackDamageEffects[forEffectId].m_rotateOffsetX;
    }

    /// <summary>Where a player stands to act on the trap.</summary>
    public Vector2 GetActionCenterPoint()
    {
        return (Vector2)transform.position + m_exitOffset;
    }

    /// <summary>The attack direction; the player index is not used by one-seat traps.</summary>
    public Quaternion GetFaceRotation(int playerIndex)
    {
        return m_attackRot;
    }

    /// <summary>An aim angle as the trap allows it: the nearest listed angle, or clamped into the arc
    /// and snapped to its step from the initial angle; free when neither is set.</summary>
    public float EvaluateAngle(float angle)
    {
        if (!m_freeRotate && m_attackAnglesList != null && m_attackAnglesList.Length > 0)
        {
            float best = m_attackAnglesList[0];
            foreach (float a in m_attackAnglesList)
            {
                if (Mathf.Abs(Mathf.DeltaAngle(angle, a)) < Mathf.Abs(Mathf.DeltaAngle(angle, best)))
                {
                    best = a;
                }
            }
            return best;
        }
        if (m_attackAngleRange != Vector2.zero)
        {
            // The arc runs from x to y degrees; an angle outside goes to the nearer end.
            float from = m_attackAngleRange.x;
            float span = Mathf.Repeat(m_attackAngleRange.y - from, 360f);
            float rel = Mathf.Repeat(angle - from, 360f);
            if (rel > span)
            {
                rel = rel - span < 360f - rel ? span : 0f;
            }
            angle = from + rel;
        }
        if (m_attackAngleRangeFrame > 0f)
        {
            // The steps count from the initial angle, not from zero.
            float steps = Mathf.Round(Mathf.DeltaAngle(m_attackAngleInitial, angle) / m_attackAngleRangeFrame);
            angle = m_attackAngleInitial + steps * m_attackAngleRangeFrame;
        }
        return Mathf.Repeat(angle, 360f);
    }

    /// <summary>Switches action off and sends the inhabitant out.</summary>
    public void DisableAction()
    {
        m_actionEnabled = false;
        ReleasePlayer();
    }

    /// <summary>Switches action off but keeps the inhabitant inside.</summary>
    public void DisableActionLeavePlayer()
    {
        m_actionEnabled = false;
    }

    public void EnableAction()
    {
        m_actionEnabled = true;
    }

    public Attacks GetAttackComponent()
    {
        return GetComponent<Attacks>();
    }

    /// <summary>Seconds until the trap's attack is ready again; 0 when it is.</summary>
    public float GetCooldown()
    {
        Attacks attacks = GetAttackComponent();
        return attacks != null ? attacks.GetCooldownLeft() : 0f;
    }

    public GameObject GetDirectionIndicator()
    {
        return m_directionIndicator;
    }

    public void SetDamageModifierStackOverride(ValueModifierStack stack)
    {
        m_damageModOverride = stack;
    }

    public ValueModifierStack GetDamageModifierStack()
    {
        return m_damageModOverride;
    }

    public List<AttackData> GetAttacks()
    {
        return m_attacks;
    }

    public List<DamageEffectData> GetAttackDamageEffects()
    {
        return m_attackDamageEffects;
    }

    public Vector2 GetAttackSpawnNode()
    {
        return m_attackSpawnNode;
    }

    /// <summary>The spawn node for a seat; one-seat traps have one.</summary>
    public Vector2 GetAttackSpawnNode(int playerIndex)
    {
        return m_attackSpawnNode;
    }

    private void SetState(string state)
    {
        AnimStateMachine states = GetComponent<AnimStateMachine>();
        if (states != null)
        {
            states.SetState(state);
        }
    }

    private void Update()
    {
        AnimStateMachine states = GetComponent<AnimStateMachine>();
        UpdateState(states != null ? states.GetStateId() : -1, states != null ? states.GetStateName() : null);
    }

    /// <summary>The trap's work in its current state, each frame.</summary>
    private void UpdateState(int stateId, string stateName)
    {
        // The inhabitant's stick turns the aim, unless the aim holds during the attack.
        bool attacking = stateName == "Action";
        if (m_inhabitant != null && !(attacking && m_lockAngleWhileAttackActive))
        {
            Vector2 stick = m_inhabitant.GetInputMove();
            if (stick.magnitude > 0.1f)
            {
                float a = Mathf.Repeat(Mathf.Atan2(stick.y, stick.x) * Mathf.Rad2Deg, 360f);
                m_attackRot = Quaternion.Euler(0f, 0f, EvaluateAngle(a));
            }
        }
        if (m_actionableIndicator != null)
        {
            bool show = m_actionEnabled && m_inhabitant == null;
            if (m_actionableIndicator.activeSelf != show)
            {
                m_actionableIndicator.SetActive(show);
            }
        }
        bool aim = m_useDirectionIndicator && m_inhabitant != null;
        if (m_directionIndicator != null && m_directionIndicator.activeSelf != aim)
        {
            m_directionIndicator.SetActive(aim);
        }
    }
}

/// <summary>A named state of an AnimStateMachine: its clip, its sound, and the state after a clip that ends.</summary>
[Serializable]
public class AnimState
{
    public string m_name;
    public exSpriteAnimClip m_animation;
    public string m_nextState;
    public AudioCue m_sound;
}

/// <summary>
/// Plays one clip per named state and moves on to the state's next state when a clip that does not
/// loop ends. Each change is reported to the delegate with the state left.
/// </summary>
public class AnimStateMachine : MonoBehaviour
{
    public delegate void DelegateOnEnterState(int oldStateId, string oldStateName);

    public List<AnimState> m_states = new List<AnimState>();
    [SerializeField] private string m_startState = "Inactive";

    private int m_current = -1;
    private DelegateOnEnterState m_onEnterState;

    public void SetDelegateOnEnterState(DelegateOnEnterState onEnter)
    {
        m_onEnterState = onEnter;
    }

    public int GetStateId()
    {
        return m_current;
    }

    public string GetStateName()
    {
        return m_current >= 0 && m_current < m_states.Count ? m_states[m_current].m_name : null;
    }

    /// <summary>The current state's index, or -1 before the first state.</summary>
    public int GetState()
    {
        return m_current;
    }

    /// <summary>Enters the named state when the machine has one; else nothing changes.</summary>
    public void SetStateIfFound(string name)
    {
        SetState(name);
    }

    public void SetState(string name)
    {
        int next = m_states.FindIndex(s => s != null && s.m_name == name);
        if (next < 0)
        {
            return;
        }
        int old = m_current;
        string oldName = GetStateName();
        m_current = next;
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        if (anim != null && m_states[next].m_animation != null)
        {
            anim.Play(m_states[next].m_animation);
        }
        if (m_states[next].m_sound != null)
        {
            SystemAudio.Play(m_states[next].m_sound, transform);
        }
        if (m_onEnterState != null)
        {
            m_onEnterState(old, oldName);
        }
    }

    private void Start()
    {
        if (m_current < 0)
        {
            SetState(m_startState);
        }
    }

    private void Update()
    {
        if (m_current < 0)
        {
            return;
        }
        AnimState s = m_states[m_current];
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        if (!string.IsNullOrEmpty(s.m_nextState) && (anim == null || !anim.IsPlaying()))
        {
            SetState(s.m_nextState);
        }
    }
}

/// <summary>A bot: it picks a target point and works toward it.</summary>
public class Bot : MonoBehaviour
{
    [SerializeField] private Vector2 m_attackPosOffset;
    private Vector2 m_target;

    protected void SetTarget(Vector2 target)
    {
        m_target = target + m_attackPosOffset;
    }

    public Vector2 GetTarget()
    {
        return m_target;
    }
}

/// <summary>
/// The bot side of a trap: whether a ghost bot should enter it, whether it can hit the hero from
/// it, where it aims, and when it should leave.
/// </summary>
public class BotTrap : Bot
{
    [SerializeField] private float m_rangeEnter = 240f;
    [SerializeField] private float m_rangeAttack = 160f;
    // Aim tolerances of the game's own attack test; bosses open them wide by name.
    [SerializeField] private float m_rangeAttackAngle = 20f;
    [SerializeField] private float m_rangeAttackTangent = 16f;
    [SerializeField] private float m_exitAfterOutOfRange = 3f;
    // The bot leaves once the trap has attacked.
    [SerializeField] private bool m_exitTrapAfterAttack;

    private PropTrap m_trap;
    private bool m_attacked;
    private float m_heroOutOfRangeTime;
    private float m_attackDelayTimer;

    private void Awake()
    {
        m_trap = GetComponent<PropTrap>();
    }

    /// <summary>The hero is alive and within the trap's attack range of its action centre.</summary>
    public bool CanTrapHitHero()
    {
        GameObject hero = SystemLevel.GetHeroObject();
        if (hero == null || m_trap == null)
        {
            return false;
        }
        Health h = hero.GetComponent<Health>();
        if (h != null && !h.IsAlive())
        {
            return false;
        }
        return ((Vector2)hero.transform.position - m_trap.GetActionCenterPoint()).magnitude <= m_rangeAttack;
    }

    /// <summary>
    /// The trap is free and the living hero is within the enter range of its action centre. Only a
    /// range test: whether the trap can hit from its aim is asked once inside (CanTrapHitHero).
    /// </summary>
    public bool ShouldEnterTrap()
    {
        GameObject hero = SystemLevel.GetHeroObject();
        if (m_trap == null || hero == null || !m_trap.GetCanAction(null, true))
        {
            return false;
        }
        m_attacked = false;
        Health h = hero.GetComponent<Health>();
        if (h != null && !h.IsAlive())
        {
            return false;
        }
        return ((Vector2)hero.transform.position - m_trap.GetActionCenterPoint()).magnitude <= m_rangeEnter;
    }

    public bool ShouldExitTrap()
    {
        return m_heroOutOfRangeTime > m_exitAfterOutOfRange || (m_exitTrapAfterAttack && m_attacked);
    }

    /// <summary>Whether the bot inside should press attack now: the trap is ready and can hit the hero.</summary>
    public bool GetShouldTryAttacking()
    {
        AnimStateMachine states = GetComponent<AnimStateMachine>();
        return states != null && states.GetStateName() == "Active" && CanTrapHitHero();
    }

    /// <summary>A bot inside presses attack when it should, then waits a moment before the next press.</summary>
    private void Update()
    {
        PlayerData bot = m_trap != null ? m_trap.GetInhabitingPlayerData() : null;
        if (bot == null || !bot.IsBot || SystemTime.Paused)
        {
            return;
        }
        m_attackDelayTimer = Mathf.Max(0f, m_attackDelayTimer - Time.deltaTime);
        if (m_attackDelayTimer <= 0f && GetShouldTryAttacking() && m_trap.Action())
        {
            m_attackDelayTimer = PressDelay;
            Debug.Log(bot.m_name + " fires " + name);
        }
    }

    private const float PressDelay = 0.3f;

    /// <summary>Aims at the hero and keeps the out-of-range clock.</summary>
    public void UpdateTarget()
    {
        GameObject hero = SystemLevel.GetHeroObject();
        if (hero == null)
        {
            return;
        }
        SetTarget(hero.transform.position);
        AnimStateMachine states = GetComponent<AnimStateMachine>();
        m_attacked |= states != null && states.GetStateName() == "Action";
        m_heroOutOfRangeTime = CanTrapHitHero() ? 0f : m_heroOutOfRangeTime + Time.deltaTime;
    }
}
