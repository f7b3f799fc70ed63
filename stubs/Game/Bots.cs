// Stand-in for the game's bots in an all-bot game: the hero bot that goes for the boss, and the
// ghost bots that fly to traps, work them through the BotTrap rules and leave them again.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The hero's bot. In a boss fight it walks to the boss's target point (the vulnerable one while the
/// boss is open, or the nearest point of the room's walkable outline to it) and swings when in range, falling back across the room after a few swings; it
/// steps out of bot-avoid markers and steps aside from a wall it walks into; elsewhere it wanders.
/// </summary>
public class BotHero : PlayerAI
{
    [SerializeField] private float m_attackRange = 22f;
    [SerializeField] private float m_avoidRadius = 6f;
    [SerializeField] private int m_swingsBeforeFallBack = 8;
    [SerializeField] private float m_fallBackTime = 2f;

    private bool m_wantAttack;
    private float m_avoidTimer;
    private Vector2 m_avoidDirection;
    private float m_wanderTimer;
    private Vector2 m_wanderTo;
    private int m_swings;
    private float m_fallBackTimer;
    private Boss m_boss;
    private Vector2 m_pathDirection;
    // A hero walking into a wall: how long it has not moved, where it was, and which way it last stepped aside.
    private float m_stuckTimer;
    private Vector2 m_stuckFrom;
    private bool m_detourLeft;

    public override int GetAttackToStart()
    {
        return m_wantAttack && !SystemTime.Paused ? 0 : -1;
    }

    public override void OnAttack()
    {
        m_wantAttack = false;
        m_swings++;
        if (m_swings >= m_swingsBeforeFallBack)
        {
            m_swings = 0;
            m_fallBackTimer = m_fallBackTime;
            m_wanderTimer = 0f;
        }
    }

    private void Update()
    {
        m_wantAttack = false;
        Health health = GetComponent<Health>();
        if (SystemTime.Paused || (health != null && !health.IsAlive()))
        {
            SetMoveInput(Vector2.zero, 0f);
            return;
        }
        Vector2 pos = transform.position;
        if (Avoiding(pos))
        {
            return;
        }
        m_boss = FightBoss();
        if (m_boss != null && UpdateBossFightKourok())
        {
            return;
        }
        Wander(pos, false);
    }

    /// <summary>
    /// A hero that has walked toward <paramref name="d"/> without getting on for half a second steps
    /// aside, square to its way, to a side no wall closes (the other side from last time when both are open).
    /// </summary>
    private bool Stuck(Vector2 pos, Vector2 d)
    {
        Player player = GetComponent<Player>();
        Player.ePlayerState state = player != null ? player.GetState() : Player.ePlayerState.Idle;
        if ((pos - m_stuckFrom).magnitude > 1f || (state != Player.ePlayerState.Idle && state != Player.ePlayerState.Running))
        {
            m_stuckFrom = pos;
            m_stuckTimer = 0f;
            return false;
        }
        m_stuckTimer += Time.deltaTime;
        if (m_stuckTimer < 0.5f)
        {
            return false;
        }
        m_stuckTimer = 0f;
        Vector2 left = new Vector2(-d.y, d.x).normalized;
        bool leftOpen = !PlayerMovement.SolidAt(new Vector3(pos.x + left.x * 6f, pos.y + left.y * 6f, 0f));
        bool rightOpen = !PlayerMovement.SolidAt(new Vector3(pos.x - left.x * 6f, pos.y - left.y * 6f, 0f));
        m_detourLeft = leftOpen && (!rightOpen || !m_detourLeft);
        m_avoidDirection = m_detourLeft ? left : -left;
        m_avoidTimer = 0.6f;
        SetMoveInput(m_avoidDirection, 1f);
        return true;
    }

    /// The boss fight routine, run every frame of a fight: after a run of swings it falls back for a
    /// while, else it walks to the boss's target point and swings in range. True when it drove the bot.
    /// </summary>
    private bool UpdateBossFightKourok()
    {
        Vector2 pos = transform.position;
        if (m_fallBackTimer > 0f)
        {
            m_fallBackTimer -= Time.deltaTime;
            Wander(pos, true);
            return true;
        }
        Vector2 target = m_boss.GetVulnerable() ? m_boss.GetVulnerableTargetPosition() : m_boss.GetNonVulnerableTargetPosition();
        // A target outside the room's walkable outline is gone for from the outline's nearest point.
        Room room = SystemLevel.GetCurrentRoom();
        if (room != null && room.GetPathfinder() != null)
        {
            target = room.GetPathfinder().ClosestInOutline(target, 6f);
        }
        Vector2 d = target - pos;
        if (d.magnitude > m_attackRange)
        {
            if (!Stuck(pos, d))
            {
                SeekPathTarget(target, true);
                RunSmooth(m_pathDirection);
            }
            return true;
        }
        // In range: stand, face the target and swing when the attack is ready.
        SetMoveInput(d, 0f);
        PlayerMovement move = GetComponent<PlayerMovement>();
        if (move != null)
        {
            move.SetDirection(new Vector2(d.x, 0f));
        }
        Attacks attacks = GetComponent<Attacks>();
        m_wantAttack = attacks != null && attacks.CanAttack(false);
        return true;
    }

    /// <summary>
    /// Sets m_pathDirection toward <paramref name="target"/>: the straight way, or, unless
    /// <paramref name="straight"/>, a side step along a wall that closes the straight way.
    /// </summary>
    private void SeekPathTarget(Vector2 target, bool straight)
    {
        Vector2 pos = transform.position;
        Vector2 d = target - pos;
        m_pathDirection = d.sqrMagnitude > 0f ? d.normalized : Vector2.zero;
        if (straight || m_pathDirection == Vector2.zero || !Blocked(pos, m_pathDirection))
        {
            return;
        }
        Vector2 side = new Vector2(-m_pathDirection.y, m_pathDirection.x);
        m_pathDirection = !Blocked(pos, side) ? side : !Blocked(pos, -side) ? -side : m_pathDirection;
    }

    private static bool Blocked(Vector2 pos, Vector2 direction)
    {
        Vector2 probe = pos + direction * 6f;
        return PlayerMovement.SolidAt(new Vector3(probe.x, probe.y, 0f));
    }

    /// <summary>Runs along <paramref name="direction"/> at full speed; a zero direction stands still.</summary>
    private void RunSmooth(Vector2 direction)
    {
        SetMoveInput(direction, direction.sqrMagnitude > 0f ? 1f : 0f);
    }

    /// <summary>The boss of the running fight while bots should attack it, else null.</summary>
    private static Boss FightBoss()
    {
        BossEncounter e = SystemLevel.GetBossEncounter();
        Boss boss = e != null && e.IsActive ? e.GetBoss() : null;
        return boss != null && boss.GetAttackable() ? boss : null;
    }

    /// <summary>Inside a bot-avoid marker (an effect named "...Avoid..."), walks out along its nearer side.</summary>
    private bool Avoiding(Vector2 pos)
    {
        if (m_avoidTimer > 0f)
        {
            m_avoidTimer -= Time.deltaTime;
            SetMoveInput(m_avoidDirection, 1f);
            return true;
        }
        foreach (Collider c in Physics.OverlapSphere(new Vector3(pos.x, pos.y + 6f, 0f), m_avoidRadius, ~0,
                                                     QueryTriggerInteraction.Collide))
        {
            DamageEffect marker = c.GetComponentInParent<DamageEffect>();
            if (marker == null || !marker.name.Contains("Avoid"))
            {
                continue;
            }
            // Out by the nearest side that no wall closes.
            Bounds b = c.bounds;
            Vector2[] ways = { Vector2.left, Vector2.right, Vector2.down, Vector2.up };
            float[] lengths = { pos.x - b.min.x, b.max.x - pos.x, pos.y - b.min.y, b.max.y - pos.y };
            float best = float.MaxValue;
            m_avoidDirection = Vector2.down;
            for (int i = 0; i < ways.Length; i++)
            {
                Vector2 probe = pos + ways[i] * 6f;
                if (lengths[i] < best && !PlayerMovement.SolidAt(new Vector3(probe.x, probe.y, 0f)))
                {
                    best = lengths[i];
                    m_avoidDirection = ways[i];
                }
            }
            m_avoidTimer = 0.4f;
            SetMoveInput(m_avoidDirection, 1f);
            return true;
        }
        return false;
    }

    /// <summary>A walk to a new point of the room every few seconds; falling back, a point in its front half.</summary>
    private void Wander(Vector2 pos, bool fallBack)
    {
        m_wanderTimer -= Time.deltaTime;
        Room room = SystemLevel.GetCurrentRoom();
        if (m_wanderTimer <= 0f && room != null)
        {
            m_wanderTimer = 2.5f;
            Rect r = room.m_cameraBounds;
            Vector2 rp = room.transform.position;
            float top = fallBack ? r.center.y : r.yMax - 40f;
            m_wanderTo = rp + new Vector2(Random.Range(r.xMin + 20f, r.xMax - 20f), Random.Range(r.yMin + 20f, top));
        }
        Vector2 d = m_wanderTo - pos;
        SetMoveInput(d, d.magnitude > 4f ? (fallBack ? 1f : 0.6f) : 0f);
    }
}

/// <summary>
/// A ghost bot: a player without a body of its own. It flies to a trap whose BotTrap says it should
/// enter (and which lets it act), enters it, aims through UpdateTarget (its BotTrap fires), and
/// leaves when ShouldExitTrap.
/// </summary>
public class BotGhost : MonoBehaviour
{
    [SerializeField] private float m_speed = 90f;
    [SerializeField] private float m_restAfterExit = 1f;

    // The traps ghosts are flying to, so two ghosts don't race for one trap.
    private static readonly HashSet<PropTrap> s_claimed = new HashSet<PropTrap>();

    private PropTrap m_goal;
    private PropTrap m_inside;
    private float m_rest;
    private float m_scanTimer;

    private void Update()
    {
        Player player = GetComponent<Player>();
        PlayerData me = player != null ? player.GetPlayerData() : null;
        if (me == null || SystemTime.Paused)
        {
            return;
        }
        if (m_inside != null)
        {
            Work(me);
            return;
        }
        float dt = Time.deltaTime;
        m_rest -= dt;
        // A ghost on its way keeps to its pick while the trap stays free to act on.
        if (m_goal != null && (!m_goal.isActiveAndEnabled || m_goal.GetInhabited() || !m_goal.GetCanAction(me, true)))
        {
            SetGoal(null);
        }
        m_scanTimer -= dt;
        if (m_goal == null && m_rest <= 0f && m_scanTimer <= 0f)
        {
            m_scanTimer = 0.5f;
            SetGoal(Pick(me));
        }
        Vector2 to = m_goal != null ? (Vector2)m_goal.transform.position : Hover(me);
        Vector2 pos = transform.position;
        Vector2 step = Vector2.MoveTowards(pos, to, m_speed * dt);
        transform.position = new Vector3(step.x, step.y, transform.position.z);
        // A bot ghost presses at the trap's transform.
        if (m_goal != null && (step - (Vector2)m_goal.transform.position).magnitude <= 2f)
        {
            PropTrap trap = m_goal;
            SetGoal(null);
            if (trap.OnAction(player))
            {
                m_inside = trap;
                Debug.Log(me.m_name + " enters " + trap.name);
            }
        }
    }

    private void OnDestroy()
    {
        SetGoal(null);
    }

    private void SetGoal(PropTrap trap)
    {
        if (m_goal != null)
        {
            s_claimed.Remove(m_goal);
        }
        m_goal = trap;
        if (trap != null)
        {
            s_claimed.Add(trap);
        }
    }

    /// <summary>Inside a trap: aim, and leave when it should.</summary>
    private void Work(PlayerData me)
    {
        PropTrap trap = m_inside;
        BotTrap bot = trap != null ? trap.GetComponent<BotTrap>() : null;
        if (bot == null || trap.GetInhabitingPlayerData() != me)
        {
            Leave(me);
            return;
        }
        bot.UpdateTarget();
        // The stick points from the trap's pivot (its attack spawn node) to the bot's target.
        Vector2 pivot = (Vector2)trap.transform.position + trap.GetAttackSpawnNode();
        Vector2 aim = bot.GetTarget() - pivot;
        me.SetInputMove(aim.sqrMagnitude > 0f ? aim.normalized : Vector2.zero);
        if (bot.ShouldExitTrap())
        {
            Debug.Log(me.m_name + " leaves " + trap.name);
            trap.ReleasePlayer();
            Leave(me);
        }
    }

    private void Leave(PlayerData me)
    {
        m_inside = null;
        me.SetInputMove(Vector2.zero);
        m_rest = m_restAfterExit;
    }

    private static bool Wanted(PropTrap trap, PlayerData me)
    {
        if (trap == null || !trap.isActiveAndEnabled || trap.GetInhabited() || !trap.GetCanAction(me, true))
        {
            return false;
        }
        BotTrap bot = trap.GetComponent<BotTrap>();
        return bot != null && bot.ShouldEnterTrap();
    }

    /// <summary>The nearest trap in the current room this ghost should enter, or null.</summary>
    private PropTrap Pick(PlayerData me)
    {
        Room room = SystemLevel.GetCurrentRoom();
        if (room == null)
        {
            return null;
        }
        PropTrap best = null;
        float bestDistance = float.MaxValue;
        foreach (PropTrap trap in room.GetComponentsInChildren<PropTrap>())
        {
            if (s_claimed.Contains(trap) || !Wanted(trap, me))
            {
                continue;
            }
            float d = (trap.transform.position - transform.position).magnitude;
            if (d < bestDistance)
            {
                bestDistance = d;
                best = trap;
            }
        }
        return best;
    }

    /// <summary>
    /// Where a free ghost waits: above one of the room's traps it may act on (the ghosts share them
    /// out by index), else along the top of the room.
    /// </summary>
    private Vector2 Hover(PlayerData me)
    {
        Room room = SystemLevel.GetCurrentRoom();
        if (room == null)
        {
            return transform.position;
        }
        List<PropTrap> open = new List<PropTrap>();
        foreach (PropTrap trap in room.GetComponentsInChildren<PropTrap>())
        {
            if (trap.GetComponent<BotTrap>() != null && trap.GetCanAction(me, true))
            {
                open.Add(trap);
            }
        }
        if (open.Count > 0)
        {
            return (Vector2)open[(me.m_index + open.Count - 1) % open.Count].transform.position + new Vector2(0f, 24f);
        }
        Rect r = room.m_cameraBounds;
        Vector2 rp = room.transform.position;
        return rp + new Vector2(-60f + 40f * (me.m_index % 4), r.yMax - 30f);
    }
}
