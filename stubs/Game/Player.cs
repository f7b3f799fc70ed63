// Stand-in for the game's bodies: the player component with its states and attacks, the data of the
// one playing it, its AI, movement, status manager, hit zone, overhead health bar and draw helpers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>How a player slot is set up: the colour they play in and the fodder body its ghost wears.</summary>
[Serializable]
public class PlayerSetup
{
    public Color m_colour = Color.white;
    public GameObject m_fodder;
}

/// <summary>Who plays a body: a person or a bot, with the stick they hold.</summary>
public class PlayerData
{
    public string m_name;
    public int m_index;
    private readonly bool m_isBot;
    private Vector2 m_inputMove;

    public PlayerData(string name, int index, bool isBot)
    {
        m_name = name;
        m_index = index;
        m_isBot = isBot;
    }

    public PlayerSetup Setup { get; } = new PlayerSetup();

    /// <summary>The body this player plays now; null while it has none.</summary>
    public GameObject GameObject { get; set; }

    public bool IsBot
    {
        get { return m_isBot; }
    }

    public Vector2 GetInputMove()
    {
        return m_inputMove;
    }

    public void SetInputMove(Vector2 move)
    {
        m_inputMove = move;
    }
}

/// <summary>
/// A body: hero, monster or boss. It runs the body's state (idle, running, attacking, stunned, status
/// animation, cutscene, dead), starts attacks its AI asks for, and reports its death.
/// </summary>
public class Player : MonoBehaviour
{
    // A listing deck reads the states by number and never shoves a body in state 1: a cutscene holds it.
    public enum ePlayerState
    {
        Idle,
        StateCutscene,
        Running,
        Attacking,
        Stunned,
        StateAnimation,
        Dead,
        /// <summary>The start of a status just inflicted on the body.</summary>
        InflictStatusStart,
    }

    [SerializeField] private exSpriteAnimClip m_animationIdle;
    [SerializeField] private exSpriteAnimClip m_animationRun;
    [SerializeField] private exSpriteAnimClip m_animationDead;
    [SerializeField] private exSpriteAnimClip m_animationStatue;
    [SerializeField] private exSpriteAnimClip m_animationKnockback;
    [SerializeField] private exSpriteAnimClip m_animationSpawn;
    [SerializeField] private List<AttackData> m_attacks = new List<AttackData>();
    [SerializeField] private List<DamageEffectData> m_attackDamageEffects = new List<DamageEffectData>();
    [SerializeField] private Vector2 m_attackSpawnNode;
    [SerializeField] private float m_knockbackSpeed = 25f;
    [SerializeField] private bool m_knockbackCancelsAttack = true;
    [SerializeField] private bool m_hasSpecialAttack;
    [SerializeField] private AudioCue m_soundHit;
    [SerializeField] private AudioCue m_soundDie;
    [SerializeField] private PlayerShadow m_shadowPrefab;
    [SerializeField] private bool m_bloodEffectsEnabled = true;
    [SerializeField] private DamageEffectData[] m_spawnOnHit = new DamageEffectData[0];
    [SerializeField] private DamageEffectData[] m_spawnOnDeath = new DamageEffectData[0];
    [SerializeField] private Vector3 m_healthBarOffset;
    [SerializeField] private float m_botTargetChance = 1f;

    // The layer the body was made on.
    [SerializeField] private int m_originalLayer;

    // Frames spent outside the room the body belongs to; past the limit it is put back.
    private int m_fodderOutsideRoomFrames;
    private const int OutsideRoomLimit = 120;

    private ePlayerState m_state = ePlayerState.Idle;
    private float m_stunTimer;
    private float m_cutsceneTimer;
    private PlayerData m_playerData;
    private bool m_collide = true;

    /// <summary>Raised once when the body dies, with the killing hit.</summary>
    public event Action<Player, DamageInfo> CallbackOnDie;

    public ePlayerState GetState()
    {
        return m_state;
    }

    public Health GetHealthComponent()
    {
        return GetComponent<Health>();
    }

    public PlayerStatusManager GetStatusManager()
    {
        return GetComponent<PlayerStatusManager>();
    }

    public GUIHealthBar GetGUIHealthBar()
    {
        return GetComponentInChildren<GUIHealthBar>(true);
    }

    public PlayerData GetPlayerData()
    {
        return m_playerData;
    }

    /// <summary>Hands the body to a player; the player's data then points back at it.</summary>
    public void SetPlayerData(PlayerData data)
    {
        m_playerData = data;
        if (data != null)
        {
            data.GameObject = gameObject;
        }
    }

    /// <summary>Makes the body a bot's: with no data given, a fresh bot player is made for it.</summary>
    public void InitAsAI(PlayerData data)
    {
        SetPlayerData(data ?? new PlayerData(name, -1, true));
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

    /// <summary>Spawns one of the body's attack effects, given by its data.</summary>
    public GameObject SpawnEffect(DamageEffectData data)
    {
        Attacks attacks = GetComponent<Attacks>();
        return attacks != null ? attacks.SpawnEffect(m_attackDamageEffects.IndexOf(data)) : null;
    }

    /// <summary>Clip event: a large camera shake.</summary>
    public void AnimShake3(float time)
    {
        CameraMain cam = SystemLevel.GetCamera();
        if (cam != null)
        {
            cam.Shake(time, CameraMain.eShake.Large);
        }
    }

    public void AnimCollideOn()
    {
        m_collide = true;
    }

    public void AnimCollideOff()
    {
        m_collide = false;
    }

    private void Awake()
    {
        m_originalLayer = gameObject.layer;
    }

    private void Start()
    {
        PlayClip(m_animationIdle);
    }

    /// <summary>Stuns the body for <paramref name="time"/> seconds; a dead body takes no stun.</summary>
    public void Stun(float time, bool fromStatus)
    {
        if (m_state == ePlayerState.Dead || time <= 0f)
        {
            return;
        }
        m_state = ePlayerState.Stunned;
        m_stunTimer = time;
        EndAttack();
        PlayClip(m_animationKnockback != null ? m_animationKnockback : m_animationIdle);
    }

    /// <summary>Plays a clip as a status animation; the body goes back to idle when it ends.</summary>
    public void StartStatusAnimation(exSpriteAnimClip clip)
    {
        if (m_state == ePlayerState.Dead || clip == null)
        {
            return;
        }
        EndAttack();
        m_state = ePlayerState.StateAnimation;
        PlayClip(clip);
    }

    /// <summary>Plays a clip and holds the body in a cutscene until EndCutscene.</summary>
    public void StartCutscene(exSpriteAnimClip clip, bool collisionOff)
    {
        StartCutscene(clip, collisionOff, 0f);
    }

    /// <summary>As StartCutscene, ending by itself after <paramref name="time"/> seconds when above 0.</summary>
    public void StartCutscene(exSpriteAnimClip clip, bool collisionOff, float time)
    {
        if (m_state == ePlayerState.Dead)
        {
            return;
        }
        EndAttack();
        m_state = ePlayerState.StateCutscene;
        m_cutsceneTimer = time;
        m_collide = !collisionOff;
        PlayClip(clip);
    }

    public void EndCutscene()
    {
        if (m_state == ePlayerState.StateCutscene || m_state == ePlayerState.StateAnimation)
        {
            m_state = ePlayerState.Idle;
            m_collide = true;
            PlayClip(m_animationIdle);
        }
    }

    /// <summary>Called by Health at zero: the body dies once and tells its listeners.</summary>
    internal void Die(DamageInfo damage)
    {
        if (m_state == ePlayerState.Dead)
        {
            return;
        }
        m_state = ePlayerState.Dead;
        EndAttack();
        PlayClip(m_animationDead);
        if (m_soundDie != null)
        {
            SystemAudio.Play(m_soundDie, transform);
        }
        Action<Player, DamageInfo> h = CallbackOnDie;
        if (h != null)
        {
            h(this, damage);
        }
    }

    private void Update()
    {
        if (SystemTime.Paused)
        {
            return;
        }
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        bool clipDone = anim == null || !anim.IsPlaying();
        switch (m_state)
        {
            case ePlayerState.Dead:
            case ePlayerState.StateCutscene:
                if (m_state == ePlayerState.StateCutscene && m_cutsceneTimer > 0f)
                {
                    m_cutsceneTimer -= Time.deltaTime;
                    if (m_cutsceneTimer <= 0f)
                    {
                        EndCutscene();
                    }
                }
                return;
            case ePlayerState.Stunned:
                m_stunTimer -= Time.deltaTime;
                if (m_stunTimer <= 0f)
                {
                    m_state = ePlayerState.Idle;
                    PlayClip(m_animationIdle);
                }
                return;
            case ePlayerState.Attacking:
            case ePlayerState.StateAnimation:
                if (clipDone)
                {
                    EndAttack();
                    m_state = ePlayerState.Idle;
                    PlayClip(m_animationIdle);
                }
                return;
        }
        // Idle or running: the AI may start an attack, else the clip follows the movement.
        PlayerAI ai = GetComponent<PlayerAI>();
        Attacks attacks = GetComponent<Attacks>();
        if (ai != null && attacks != null)
        {
            int index = ai.GetAttackToStart();
            if (index >= 0 && attacks.StartAttack(index))
            {
                m_state = ePlayerState.Attacking;
                ai.OnAttack();
                return;
            }
        }
        PlayerMovement move = GetComponent<PlayerMovement>();
        bool running = move != null && move.GetVelocity().sqrMagnitude > 0.01f;
        ePlayerState want = running ? ePlayerState.Running : ePlayerState.Idle;
        if (want != m_state || clipDone)
        {
            m_state = want;
            PlayClip(running ? m_animationRun : m_animationIdle);
        }
    }

    private void FixedUpdate()
    {
        Room room = transform.parent != null ? transform.parent.GetComponentInParent<Room>() : null;
        if (room == null || room.IsPointInRoom(transform.position))
        {
            m_fodderOutsideRoomFrames = 0;
            return;
        }
        m_fodderOutsideRoomFrames++;
        if (m_fodderOutsideRoomFrames > OutsideRoomLimit)
        {
            // Pulled back to the room's middle.
            Vector2 c = room.m_cameraBounds.center;
            Vector3 r = room.transform.position;
            transform.position = new Vector3(r.x + c.x, r.y + c.y, transform.position.z);
            m_fodderOutsideRoomFrames = 0;
        }
    }

    private void EndAttack()
    {
        Attacks attacks = GetComponent<Attacks>();
        if (attacks != null)
        {
            attacks.EndAttack();
        }
    }

    private void PlayClip(exSpriteAnimClip clip)
    {
        exSpriteAnimation anim = GetComponent<exSpriteAnimation>();
        if (anim != null && clip != null)
        {
            anim.Play(clip);
        }
    }
}

/// <summary>The AI of a body: which way it faces and moves, and which attack it wants.</summary>
public class PlayerAI : MonoBehaviour
{
    private Vector2 m_faceDirection = Vector2.right;
    private float m_moveRatio;

    /// <summary>The attack to start now, or -1.</summary>
    public virtual int GetAttackToStart()
    {
        return -1;
    }

    /// <summary>Told when the attack it asked for has started.</summary>
    public virtual void OnAttack()
    {
    }

    public Vector2 GetMoveInput()
    {
        return m_faceDirection.sqrMagnitude > 0f ? m_faceDirection.normalized * m_moveRatio : Vector2.zero;
    }

    /// <summary>For the game's own bots: the way to face and how much of the top speed to move at.</summary>
    protected void SetMoveInput(Vector2 direction, float ratio)
    {
        if (direction.sqrMagnitude > 0f)
        {
            m_faceDirection = direction.normalized;
        }
        m_moveRatio = ratio;
    }
}

/// <summary>
/// Moves a body: from an input override, its AI or its player's stick, at its top speed. A body with
/// a Rigidbody is moved by the physics step after FixedUpdate, so a velocity written after this one
/// (the kit's override) still counts; a body without one is moved here.
/// </summary>
public class PlayerMovement : MonoBehaviour
{
    [SerializeField] private float m_speedMax = 60f;
    [SerializeField] private bool m_allowFlip = true;
    // Speed change per second toward the wanted velocity (reverse: against the current one); 0 is at once.
    [SerializeField] private float m_acceleration;
    [SerializeField] private float m_accelerationReverse;
    // How fast pushed-on speed bleeds away: per second along the facing, and (per unit of top
    // speed) across it; by default both at the body's deceleration over its top speed.
    [SerializeField] private float m_dampening = 20f;
    [SerializeField] private float m_deceleration = 1200f;
    [SerializeField] private float m_friction = 1200f;

    // The values in force this step: the top speed with its multipliers and statuses, the drag as set.
    private float m_speedMaxFinal;
    private float m_decelerationFinal;
    private float m_frictionFinal;
    private float m_accelerationFinal;

    private Rigidbody m_body;
    private Vector2 m_faceDirection = Vector2.right;
    private Vector2 m_velocity;
    private Vector2? m_inputOverride;
    private float m_speedMultiplier = 1f;
    // The body's own move; speed from impulses on top of it; and a push held for its time.
    private Vector2 m_move;
    private Vector2 m_impulse;
    private Vector2 m_push;
    private float m_pushTimer;
    // Reasons the stick is taken away, each until a time.
    private readonly Dictionary<string, float> m_inputOff = new Dictionary<string, float>();

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        UpdateFinals();
    }

    /// <summary>Stops the body at once: its movement and any push on it.</summary>
    public void Stop()
    {
        m_velocity = Vector2.zero;
        m_move = Vector2.zero;
        m_impulse = Vector2.zero;
        m_pushTimer = 0f;
        if (m_body != null)
        {
            m_body.velocity = Vector3.zero;
        }
    }

    private void UpdateFinals()
    {
        float statusMult = 1f;
        foreach (Status s in GetComponentsInChildren<Status>())
        {
            statusMult *= s.SpeedMultiplier();
        }
        m_speedMaxFinal = m_speedMax * m_speedMultiplier * statusMult;
        m_decelerationFinal = m_deceleration;
        m_frictionFinal = m_friction;
        m_accelerationFinal = m_acceleration > 0f ? m_acceleration * m_speedMultiplier : float.PositiveInfinity;
    }

    public void SetDirection(Vector2 direction)
    {
        if (direction.sqrMagnitude <= 0f)
        {
            return;
        }
        m_faceDirection = direction.normalized;
        Flip();
    }

    public Vector2 GetVelocity()
    {
        return m_velocity;
    }

    public void SetInputOverride(Vector2 input)
    {
        m_inputOverride = input;
    }

    public void ResetInputOverride()
    {
        m_inputOverride = null;
    }

    /// <summary>Adds speed to the body; it bleeds away by the dampening and the friction.</summary>
    public void AddImpulse(Vector2 impulse)
    {
        m_impulse += impulse;
    }

    /// <summary>Moves the body at <paramref name="velocity"/> on top of its own move for <paramref name="time"/> seconds.</summary>
    public void Push(Vector2 velocity, float time)
    {
        m_push = velocity;
        m_pushTimer = time;
    }

    public void SetSpeedMultiplier(float multiplier)
    {
        m_speedMultiplier = multiplier;
    }

    public void ResetSpeedMultiplier()
    {
        m_speedMultiplier = 1f;
    }

    /// <summary>The top speed, with the current multiplier.</summary>
    public float GetSpeedMax()
    {
        return m_speedMax * m_speedMultiplier;
    }

    /// <summary>Takes the stick away for <paramref name="reason"/>, for <paramref name="time"/> seconds
    /// (0: until InputOn with the same reason).</summary>
    public void InputOff(string reason, float time)
    {
        m_inputOff[reason ?? string.Empty] = time > 0f ? Time.time + time : float.MaxValue;
    }

    /// <summary>Gives the stick back that <paramref name="reason"/> took.</summary>
    public void InputOn(string reason)
    {
        m_inputOff.Remove(reason ?? string.Empty);
    }

    private bool InputIsOff()
    {
        foreach (KeyValuePair<string, float> kv in new List<KeyValuePair<string, float>>(m_inputOff))
        {
            if (Time.time >= kv.Value)
            {
                m_inputOff.Remove(kv.Key);
            }
        }
        return m_inputOff.Count > 0;
    }

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (SystemTime.Paused)
        {
            // A paused game holds every body where it is.
            m_velocity = Vector2.zero;
            if (m_body != null)
            {
                m_body.velocity = Vector3.zero;
            }
            return;
        }
        UpdateFinals();
        if (m_body == null && m_velocity.sqrMagnitude > 0f)
        {
            transform.position += new Vector3(m_velocity.x * dt, m_velocity.y * dt, 0f);
        }

        Player player = GetComponent<Player>();
        Player.ePlayerState state = player != null ? player.GetState() : Player.ePlayerState.Idle;
        Vector2 input = Vector2.zero;
        if (m_inputOverride.HasValue && state != Player.ePlayerState.Dead && state != Player.ePlayerState.Stunned && !InputIsOff())
        {
            // An override (a charge) moves the body in a status animation too.
            input = m_inputOverride.Value;
        }
        else if ((state == Player.ePlayerState.Idle || state == Player.ePlayerState.Running) && !InputIsOff())
        {
            PlayerAI ai = GetComponent<PlayerAI>();
            PlayerData data = player != null ? player.GetPlayerData() : null;
            PropFodder fodder = GetComponent<PropFodder>();
            if (fodder != null && fodder.GetInhabited())
            {
                // A ghost's stick moves the fodder it possesses, in place of the body's AI.
                input = fodder.GetInhabitingPlayerData().GetInputMove();
            }
            else if (ai != null)
            {
                input = ai.GetMoveInput();
            }
            else if (data != null)
            {
                input = data.GetInputMove();
            }
        }
        if (input.sqrMagnitude > 1f)
        {
            input = input.normalized;
        }
        if (input.sqrMagnitude > 0.0001f)
        {
            m_faceDirection = input.normalized;
            Flip();
        }
        Vector2 want = input * m_speedMaxFinal;
        if (m_acceleration > 0f)
        {
            bool reverse = m_accelerationReverse > 0f && Vector2.Dot(want, m_move) < 0f;
            want = Vector2.MoveTowards(m_move, want, (reverse ? m_accelerationReverse : m_acceleration) * dt);
        }
        m_move = want;
        Vector2 side = new Vector2(-m_faceDirection.y, m_faceDirection.x);
        float along = Vector2.Dot(m_impulse, m_faceDirection), across = Vector2.Dot(m_impulse, side);
        along *= 1f - Mathf.Clamp(m_dampening * dt, 0f, 0.95f);
        across *= 1f - Mathf.Clamp(m_frictionFinal / Mathf.Max(0.01f, m_speedMaxFinal) * dt, 0f, 0.95f);
        m_impulse = m_impulse.sqrMagnitude < 0.01f ? Vector2.zero : m_faceDirection * along + side * across;
        Vector2 extra = m_impulse;
        if (m_pushTimer > 0f)
        {
            m_pushTimer -= dt;
            extra += m_push;
        }
        m_velocity = Blocked(m_move + extra, dt);
        if (m_body != null)
        {
            m_body.velocity = new Vector3(m_velocity.x, m_velocity.y, 0f);
        }
    }

    /// <summary>
    /// Walls stop bodies: each axis of the move is dropped when it would take the feet into a solid
    /// collider on a layer bodies collide with (water, wall, wall base). Feet already in a wall may move, so a body can get out.
    /// </summary>
    private Vector2 Blocked(Vector2 v, float dt)
    {
        if (v.sqrMagnitude <= 0f)
        {
            return v;
        }
        Vector3 feet = transform.position;
        if (SolidAt(feet))
        {
            return v;
        }
        if (v.x != 0f && SolidAt(feet + new Vector3(v.x * dt, 0f, 0f)))
        {
            v.x = 0f;
        }
        if (v.y != 0f && SolidAt(feet + new Vector3(v.x * dt, v.y * dt, 0f)))
        {
            v.y = 0f;
        }
        return v;
    }

    /// <summary>Whether the feet box at <paramref name="feet"/> overlaps a wall.</summary>
    internal static bool SolidAt(Vector3 feet)
    {
        return Physics.CheckBox(new Vector3(feet.x, feet.y + FeetHalf.y, 0f), FeetHalf, Quaternion.identity, WallMask,
                                QueryTriggerInteraction.Ignore);
    }

    private const int WallMask = (1 << 4) | (1 << 9) | (1 << 24);
    private static readonly Vector3 FeetHalf = new Vector3(4f, 2f, 10f);

    private void Flip()
    {
        if (!m_allowFlip || Mathf.Abs(m_faceDirection.x) < 0.01f)
        {
            return;
        }
        Vector3 s = transform.localScale;
        float sign = m_faceDirection.x < 0f ? -1f : 1f;
        if (Mathf.Sign(s.x) != sign)
        {
            transform.localScale = new Vector3(Mathf.Abs(s.x) * sign, s.y, s.z);
        }
    }
}

/// <summary>The statuses (slow, poison, ...) a body carries.</summary>
public class PlayerStatusManager : MonoBehaviour
{
    private GameObject m_gameObject;
    private readonly List<GameObject> m_statuses = new List<GameObject>();

    private void Awake()
    {
        m_gameObject = gameObject;
    }

    /// <summary>
    /// Attaches a copy of a status prefab to the body; a status that does not stack and is already on
    /// starts over instead.
    /// </summary>
    public void AddStatus(Status status)
    {
        if (status == null)
        {
            return;
        }
        m_statuses.RemoveAll(s => s == null);
        GameObject same = m_statuses.Find(s => s.name == status.name);
        if (same != null && !status.m_stacks)
        {
            same.GetComponent<Status>().Restart();
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(status.gameObject, transform);
        go.name = status.name;
        go.SetActive(true);
        m_statuses.Add(go);
    }

    /// <summary>True while a status whose name holds <paramref name="className"/> is attached.</summary>
    public bool GetHasStatusWithClass(string className)
    {
        m_statuses.RemoveAll(s => s == null);
        return m_statuses.Exists(s => s.name.Contains(className));
    }
}

/// <summary>The box hurt zone child of a body; it keeps its local position through flips.</summary>
public class HitZone : MonoBehaviour
{
    [SerializeField] private Vector3 m_originalPosition;

    private void Awake()
    {
        m_originalPosition = transform.localPosition;
    }

    private void LateUpdate()
    {
        transform.localPosition = m_originalPosition;
    }
}

/// <summary>The shadow drawn under a body.</summary>
public class PlayerShadow : MonoBehaviour
{
}

/// <summary>A health bar drawn over a body; it shows for a while after each change.</summary>
public class GUIHealthBar : MonoBehaviour
{
    public Health m_health;
    public GameObject m_container;
    public float m_showTime = 2f;

    private float m_showTimer;
    private bool m_forceHidden;
    private float m_lastHealth = -1f;

    public void SetHealthComponent(Health health)
    {
        m_health = health;
        m_lastHealth = -1f;
    }

    public void SetForceHidden(bool hidden)
    {
        m_forceHidden = hidden;
        Refresh();
    }

    /// <summary>Shows the bar for its show time; <paramref name="fade"/> only matters to the drawing.</summary>
    public void Show(bool fade)
    {
        m_showTimer = m_showTime;
        Refresh();
    }

    private void Update()
    {
        if (m_health != null)
        {
            float h = m_health.GetHealthCurrent();
            if (m_lastHealth >= 0f && h != m_lastHealth)
            {
                m_showTimer = m_showTime;
            }
            m_lastHealth = h;
        }
        if (m_showTimer > 0f)
        {
            m_showTimer -= Time.deltaTime;
        }
        Refresh();
    }

    private void Refresh()
    {
        if (m_container == null)
        {
            return;
        }
        bool on = !m_forceHidden && m_health != null && m_showTimer > 0f;
        if (m_container.activeSelf != on)
        {
            m_container.SetActive(on);
        }
    }
}

/// <summary>Sorts a sprite by its feet: the sort height is its y plus the height offset.</summary>
public class DepthHandler : MonoBehaviour
{
    public float m_heightOffset;
    private float m_finalHeightOffset;

    private void Awake()
    {
        m_finalHeightOffset = m_heightOffset;
    }

    /// <summary>Clip event: moves the sort point by <paramref name="offset"/> on top of the height offset.</summary>
    private void AnimDepth(float offset)
    {
        m_finalHeightOffset = m_heightOffset + offset;
    }

    /// <summary>Clip event: the sort point back at the height offset.</summary>
    private void AnimDepthReset()
    {
        m_finalHeightOffset = m_heightOffset;
    }
}

/// <summary>The tints laid over an object's sprites, most recent on top.</summary>
public class ColorTinterBase : MonoBehaviour
{
    private readonly List<Color> m_tints = new List<Color>();

    public void AddTint(Color c)
    {
        m_tints.Add(c);
    }

    public void RemoveTint(Color c)
    {
        m_tints.Remove(c);
    }
}
