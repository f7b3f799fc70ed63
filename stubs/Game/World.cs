// Stand-in for the game's level structure: rooms (spawning into them, their bounds and path
// finding), prop groups, and the boss base class with the settings a boss encounter reads.
using System.Collections;
using System.Collections.Generic;
using DungeonLogic;
using UnityEngine;

/// <summary>A door of a room: where it is and which way it leads.</summary>
public class DoorData
{
    public Vector2 m_position;
    public int m_direction;
}

/// <summary>A 2D outline, such as a room's bounds.</summary>
public class CollisionShape2D : MonoBehaviour
{
    public List<Vector2> m_points = new List<Vector2>();
}

/// <summary>
/// A room of the dungeon. Objects spawned into it become its children; its camera bounds, in
/// room-local units, are also the area that counts as inside.
/// </summary>
public class Room : MonoBehaviour
{
    public Rect m_cameraBounds = new Rect(-140.2435f, -72f, 280.487f, 179f);
    public bool m_nonSquareBounds;
    public GameObject m_wallContainer;
    public GameObject m_topWallContainer;
    public List<DoorData> m_doors = new List<DoorData>();

    private readonly List<Rect> m_propRects = new List<Rect>();
    private Vector2[] m_pathfinderPoints;
    private Pathfinder m_pathfinder;
    // Set when the outline or the prop rectangles change: the pathfinder is rebuilt on the next frame.
    private bool m_pathfinderStale;

    private void Start()
    {
        InitPathfinder();
    }

    private void Update()
    {
        if (m_pathfinderStale)
        {
            m_pathfinderStale = false;
            InitPathfinder();
        }
    }

    /// <summary>Spawns a copy of <paramref name="prefab"/> as a child of the room, active, at a world position.</summary>
    public GameObject SpawnInRoom(GameObject prefab, Vector3 position)
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Object.Instantiate(prefab, position, Quaternion.identity, transform);
        go.SetActive(true);
        // A body spawned into a room is one of the level's monsters.
        SystemLevel level = Singleton<SystemLevel>.Get;
        if (level != null && go.GetComponent<Player>() != null)
        {
            level.OnMonsterSpawned(go);
        }
        return go;
    }

    /// <summary>(Re)builds the path finding cache from the room's bounds, prop rectangles and walkable outline.</summary>
    public void InitPathfinder()
    {
        Vector2 p = transform.position;
        Rect world = new Rect(p.x + m_cameraBounds.x, p.y + m_cameraBounds.y, m_cameraBounds.width, m_cameraBounds.height);
        Vector2[] outline = null;
        if (m_pathfinderPoints != null)
        {
            outline = new Vector2[m_pathfinderPoints.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                outline[i] = m_pathfinderPoints[i] + p;
            }
        }
        m_pathfinder = new Pathfinder(world, m_propRects, outline);
    }

    public Pathfinder GetPathfinder()
    {
        return m_pathfinder;
    }

    /// <summary>Uses these room-local points as the walkable outline from the next rebuild (next frame at the latest).</summary>
    public void OverridePathfinderPoints(Vector2[] points)
    {
        m_pathfinderPoints = points;
        m_pathfinderStale = true;
    }

    /// <summary>Marks a world rectangle as blocked for path finding.</summary>
    public void AddPropRect(Rect worldRect)
    {
        m_propRects.Add(worldRect);
        m_pathfinderStale = true;
    }

    public bool IsPointInRoom(Vector2 world)
    {
        Vector2 p = transform.position;
        return m_cameraBounds.Contains(world - p);
    }
}

/// <summary>A set of props spawned into a room together.</summary>
public class SpawnGroup : MonoBehaviour
{
    public List<GameObject> m_objects = new List<GameObject>();

    public void SpawnInRoom(Room room)
    {
        foreach (GameObject go in m_objects)
        {
            if (go != null && room != null)
            {
                room.SpawnInRoom(go, room.transform.position + go.transform.localPosition);
            }
        }
    }
}

/// <summary>
/// A final boss. Its prefab names the boss room and entry room, where it stands, and the effects of
/// either side winning; the encounter spawns it into its room and calls the virtuals below.
/// </summary>
public class Boss : MonoBehaviour
{
    [SerializeField] private string m_displayName;
    [SerializeField] private string m_bossUnleashedSceneName = "SceneMenuLose";
    [SerializeField] private Room m_bossRoom;
    [SerializeField] private Room m_entryRoom;
    [SerializeField] private Vector2 m_bossPosition;
    [SerializeField] private SpawnGroup m_entryRoomProps;
    [SerializeField] private SpawnGroup m_bossRoomProps;
    [SerializeField] private Vector2 m_playerEntryRoomOffset;
    [SerializeField] private float m_heroWinPauseTime = 4.3f;
    [SerializeField] private float m_heroWinRunAroundTime = 6.25f;
    [SerializeField] private GameObject m_roomDoorSealPrefab;
    [SerializeField] private int m_minPlayersRequired = 1;
    [SerializeField] private GameObject m_heroWinEffect;
    [SerializeField] private float m_heroWinEffectDelay;
    [SerializeField] private GameObject m_bossWinEffect;
    [SerializeField] private float m_bossWinEffectDelay;
    [SerializeField] private AudioClip m_musicBossOverride;

    protected bool m_won;
    protected bool m_inRoom;

    public string GetDisplayName()
    {
        return m_displayName;
    }

    public Room GetBossRoomPrefab()
    {
        return m_bossRoom;
    }

    public Room GetEntryRoomPrefab()
    {
        return m_entryRoom;
    }

    public Vector2 GetBossPosition()
    {
        return m_bossPosition;
    }

    public SpawnGroup GetEntryRoomProps()
    {
        return m_entryRoomProps;
    }

    public Vector2 GetPlayerEntryRoomOffset()
    {
        return m_playerEntryRoomOffset;
    }

    public GameObject GetHeroWinEffect()
    {
        return m_heroWinEffect;
    }

    public float GetHeroWinEffectDelay()
    {
        return m_heroWinEffectDelay;
    }

    public GameObject GetBossWinEffect()
    {
        return m_bossWinEffect;
    }

    public float GetBossWinEffectDelay()
    {
        return m_bossWinEffectDelay;
    }

    /// <summary>The hero has entered the boss room.</summary>
    public virtual void OnEnterBossRoom()
    {
        m_inRoom = true;
    }

    public virtual void OnExitBossRoom()
    {
        m_inRoom = false;
    }

    /// <summary>The hero died in the fight: the boss has won.</summary>
    public virtual void OnHeroKilled(Player killed, DamageInfo damage)
    {
        m_won = true;
    }

    /// <summary>Whether bots should attack the boss now.</summary>
    public virtual bool GetAttackable()
    {
        return m_inRoom && !m_won;
    }

    public virtual bool GetVulnerable()
    {
        return false;
    }

    public virtual Vector2 GetVulnerableTargetPosition()
    {
        return transform.position;
    }

    public virtual Vector2 GetNonVulnerableTargetPosition()
    {
        return transform.position;
    }

    /// <summary>Whether the fight waits for the hero to be wholly inside the room.</summary>
    public virtual bool GetWaitUntilFullyInRoom()
    {
        return false;
    }

    /// <summary>Whether a bot possessing <paramref name="fodder"/> should be made to leave it.</summary>
    public virtual bool ShouldForceBotExitFodder(GameObject fodder)
    {
        return false;
    }

    /// <summary>Removes what the killing blow left running (its effects) once the hero died.</summary>
    protected void StopKillingBlowEffects(Player killed, DamageInfo damage)
    {
        GameObject fx = damage != null && damage.m_source != null ? damage.m_source.m_source : null;
        if (fx != null && fx.GetComponent<DamageEffect>() != null)
        {
            ExtentionsMethodsPool.Despawn(fx);
        }
    }

    /// <summary>The hero walks in from the entry side; the fight may start when this ends.</summary>
    protected IEnumerator CoroutineHeroEnterSequence()
    {
        GameObject hero = SystemLevel.GetHeroObject();
        Room room = transform.parent != null ? transform.parent.GetComponent<Room>() : null;
        if (hero != null && room != null)
        {
            Vector3 r = room.transform.position;
            Vector3 to = new Vector3(r.x, r.y + room.m_cameraBounds.yMin + 30f, hero.transform.position.z);
            hero.transform.position = to;
        }
        yield return new WaitForSeconds(1f);
    }

    /// <summary>The boss has finished spawning and the fight begins.</summary>
    protected virtual void OnSpawnComplete()
    {
    }
}

namespace DungeonLogic
{
    /// <summary>The walkable area of a room: its bounds (or its outline, when it has one) less the blocked prop rectangles.</summary>
    public class Pathfinder
    {
        private readonly Rect m_bounds;
        private readonly List<Rect> m_blocked;
        private readonly Vector2[] m_outline;

        public Pathfinder(Rect bounds, IEnumerable<Rect> blocked, Vector2[] outline)
        {
            m_bounds = bounds;
            m_blocked = new List<Rect>(blocked);
            m_outline = outline;
        }

        public bool IsWalkable(Vector2 world)
        {
            if (!m_bounds.Contains(world) || !InOutline(world))
            {
                return false;
            }
            foreach (Rect r in m_blocked)
            {
                if (r.Contains(world))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The point itself when it lies in the outline (or there is none), else the outline's nearest
        /// point, <paramref name="inset"/> further in: where a bot can stand nearest an outside point.
        /// </summary>
        public Vector2 ClosestInOutline(Vector2 world, float inset)
        {
            if (m_outline == null || m_outline.Length < 3 || InOutline(world))
            {
                return world;
            }
            Vector2 best = world;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < m_outline.Length; i++)
            {
                Vector2 a = m_outline[i], ab = m_outline[(i + 1) % m_outline.Length] - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(world - a, ab) / ab.sqrMagnitude) : 0f;
                Vector2 q = a + ab * t;
                if ((q - world).sqrMagnitude < bestDistance)
                {
                    bestDistance = (q - world).sqrMagnitude;
                    best = q;
                }
            }
            return best + (best - world).normalized * inset;
        }

        /// <summary>Even-odd test against the outline; true when there is none.</summary>
        private bool InOutline(Vector2 p)
        {
            if (m_outline == null || m_outline.Length < 3)
            {
                return true;
            }
            bool inside = false;
            for (int i = 0, j = m_outline.Length - 1; i < m_outline.Length; j = i++)
            {
                Vector2 a = m_outline[i], b = m_outline[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) / (b.y - a.y) * (b.x - a.x))
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}

namespace ColliderPhysics
{
    /// <summary>The game's collider physics namespace: the plugins import it, and call nothing in it.</summary>
    internal static class ColliderPhysicsNamespace
    {
    }
}
