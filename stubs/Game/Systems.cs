// Stand-in for the game's systems: the singletons (level, menu, game, main, constants), time,
// balance, audio, the camera, the spawn pool, the boss encounter, and the boot that starts it all.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The one live instance of a system; both spellings the callers use are offered.</summary>
public static class Singleton<T> where T : class
{
    private static T s_instance;

    public static T Get
    {
        get { return s_instance; }
    }

    public static T Instance
    {
        get { return s_instance; }
    }

    internal static void Set(T instance)
    {
        s_instance = instance;
    }
}

/// <summary>Names and tables the whole game shares.</summary>
public class Constants : MonoBehaviour
{
    /// <summary>Sent to a spawned effect with its DamageSource before its spawn completes.</summary>
    public const string MSG_SETSPAWNER = "MsgSetSpawner";

    public const string SceneMenuMain = "SceneMenuMain";
    public const string SceneGame = "SceneGame";

    /// <summary>The final bosses a run can end with.</summary>
    public Boss[] m_bosses = new Boss[0];

    public static Constants Get
    {
        get { return Singleton<Constants>.Get; }
    }
}

/// <summary>Whether the game is paused.</summary>
public static class SystemTime
{
    public static bool Paused { get; set; }
}

/// <summary>Balance multipliers; all 1 in the stand-in.</summary>
public static class SystemBalance
{
    public static float BossDamageMultiplier { get; set; } = 1f;
    public static float BossResistanceMultiplier { get; set; } = 1f;
    public static float FriendlyDamageMultiplier { get; set; } = 1f;

    internal static void Reset()
    {
        BossDamageMultiplier = 1f;
        BossResistanceMultiplier = 1f;
        FriendlyDamageMultiplier = 1f;
    }
}

/// <summary>Which scene kind is up.</summary>
public class SystemMain : MonoBehaviour
{
    public static bool GetIsGameLevel()
    {
        return SceneManager.GetActiveScene().name == Constants.SceneGame;
    }
}

/// <summary>
/// The title menu. Its timer counts up: on the title it starts attract mode (an all-bot game) after
/// the idle time; in attract mode it sends the game back to the title after the attract time.
/// </summary>
public class SystemMenu : MonoBehaviour
{
    private const float TitleIdleTime = 20f;
    private const float AttractTime = 120f;

    private float m_attractModeTimer;
    private bool m_attractMode;
    private bool m_challengeMode;
    private int m_bossAttemptsAllowed = 3;

    private static SystemMenu S
    {
        get { return Singleton<SystemMenu>.Get; }
    }

    public static void StartAttractMode()
    {
        SystemMenu m = S;
        if (m == null)
        {
            return;
        }
        m.m_attractMode = true;
        m.m_attractModeTimer = 0f;
        SystemGame g = Singleton<SystemGame>.Get;
        if (g != null)
        {
            g.StartGame();
        }
    }

    public static bool GetAttractMode()
    {
        return S != null && S.m_attractMode;
    }

    public static bool GetChallengeMode()
    {
        return S != null && S.m_challengeMode;
    }

    public static int GetBossAttemptsAllowed()
    {
        return S != null ? S.m_bossAttemptsAllowed : 0;
    }

    public static void SetBossAttemptsAllowed(int attempts)
    {
        if (S != null)
        {
            S.m_bossAttemptsAllowed = attempts;
        }
    }

    /// <summary>Back to the title scene, out of attract mode.</summary>
    public static void ReturnToTitle()
    {
        if (S != null)
        {
            S.m_attractMode = false;
            S.m_attractModeTimer = 0f;
        }
        SystemLevel level = Singleton<SystemLevel>.Get;
        if (level != null)
        {
            level.EndLevel();
        }
        SceneManager.LoadScene(Constants.SceneMenuMain);
    }

    private void Update()
    {
        m_attractModeTimer += Time.deltaTime;
        if (m_attractMode)
        {
            if (m_attractModeTimer >= AttractTime)
            {
                ReturnToTitle();
            }
        }
        else if (SceneManager.GetActiveScene().name == Constants.SceneMenuMain && m_attractModeTimer >= TitleIdleTime)
        {
            StartAttractMode();
        }
    }
}

/// <summary>A run of the game: its start and the pick of its final boss.</summary>
public class SystemGame : MonoBehaviour
{
    private bool m_tutorialMatch;
    private Boss m_nextBoss;

    public static bool GetIsTutorialMatch()
    {
        SystemGame g = Singleton<SystemGame>.Get;
        return g != null && g.m_tutorialMatch;
    }

    public Boss GetNextBoss()
    {
        return m_nextBoss;
    }

    /// <summary>Starts a run: the start hook, the boss pick, then the level scene and its level.</summary>
    public void StartGame()
    {
        OnStartGame();
        m_nextBoss = CalcNextBoss();
        Debug.Log("New game; final boss " + (m_nextBoss != null ? m_nextBoss.name : "none"));
        SceneManager.LoadScene(Constants.SceneGame);
        SystemLevel level = Singleton<SystemLevel>.Get;
        if (level != null)
        {
            level.BeginLevel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartGame()
    {
        m_nextBoss = null;
    }

    /// <summary>One of Constants.m_bosses at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Boss CalcNextBoss()
    {
        Constants c = Singleton<Constants>.Get;
        if (c == null || c.m_bosses == null || c.m_bosses.Length == 0)
        {
            return null;
        }
        return c.m_bosses[UnityEngine.Random.Range(0, c.m_bosses.Length)];
    }
}

/// <summary>
/// The level: the hero, the room it is in, the camera and the boss encounter. A level is one room
/// with the hero and the ghosts (all bots); after a while in it the final boss's encounter starts,
/// and some time after the fight ends the game goes back to the title. The instance is told when
/// the boss is killed.
/// </summary>
public class SystemLevel : MonoBehaviour
{
    /// <summary>Time in the level room before the final boss's encounter starts.</summary>
    private const float LevelTime = 8f;
    /// <summary>Time from the fight's end to the title.</summary>
    private const float EndPause = 12f;
    private const int GhostCount = 3;

    private PlayerData m_heroData;
    private Room m_currentRoom;
    private CameraMain m_camera;
    private readonly BossEncounter m_bossEncounter = new BossEncounter();
    private readonly List<GameObject> m_monstersSpawned = new List<GameObject>();
    private bool m_inLevel;
    private float m_levelTimer;
    private float m_endTimer;

    private static SystemLevel S
    {
        get { return Singleton<SystemLevel>.Get; }
    }

    public static PlayerData GetHeroPlayerData()
    {
        return S != null ? S.m_heroData : null;
    }

    public static GameObject GetHeroObject()
    {
        PlayerData d = GetHeroPlayerData();
        return d != null ? d.GameObject : null;
    }

    public static Room GetCurrentRoom()
    {
        return S != null ? S.m_currentRoom : null;
    }

    public static void SetCurrentRoom(Room room)
    {
        if (S != null)
        {
            S.m_currentRoom = room;
        }
    }

    public static bool GetBossEncounterActive()
    {
        return S != null && S.m_bossEncounter.IsActive;
    }

    public static BossEncounter GetBossEncounter()
    {
        return S != null ? S.m_bossEncounter : null;
    }

    public static CameraMain GetCamera()
    {
        return S != null ? S.m_camera : null;
    }

    /// <summary>The monsters spawned into the level's rooms and not despawned yet.</summary>
    public List<GameObject> GetMonstersSpawned()
    {
        m_monstersSpawned.RemoveAll(go => go == null);
        return m_monstersSpawned;
    }

    public void OnMonsterDespawned(GameObject monster)
    {
        m_monstersSpawned.Remove(monster);
    }

    internal void OnMonsterSpawned(GameObject monster)
    {
        if (m_inLevel && !m_monstersSpawned.Contains(monster))
        {
            m_monstersSpawned.Add(monster);
        }
    }

    internal void SetCamera(CameraMain camera)
    {
        m_camera = camera;
    }

    /// <summary>The boss's life is gone: the encounter ends with the hero's win.</summary>
    public void OnBossKilled()
    {
        Debug.Log("Boss killed");
        m_bossEncounter.End(true);
    }

    /// <summary>Puts up the level in the level scene: its room, the hero bot and the ghost bots.</summary>
    internal void BeginLevel()
    {
        EndLevel();
        GameObject roomObject = new GameObject("RoomLevel");
        Room room = roomObject.AddComponent<Room>();
        m_currentRoom = room;
        if (Content.HeroPrefab != null)
        {
            GameObject hero = UnityEngine.Object.Instantiate(Content.HeroPrefab, new Vector3(0f, -40f, 0f), Quaternion.identity);
            hero.name = "Hero";
            hero.SetActive(true);
            PlayerData data = new PlayerData("Hero", 0, true);
            hero.GetComponent<Player>().InitAsAI(data);
            m_heroData = data;
        }
        for (int i = 1; i <= GhostCount && Content.GhostPrefab != null; i++)
        {
            GameObject ghost = UnityEngine.Object.Instantiate(Content.GhostPrefab, new Vector3(-60f + 40f * i, 80f, 0f), Quaternion.identity);
            ghost.name = "Ghost" + i;
            ghost.SetActive(true);
            ghost.GetComponent<Player>().InitAsAI(new PlayerData("Ghost" + i, i, true));
        }
        m_inLevel = true;
        Debug.Log("Level started: hero and " + GhostCount + " ghosts, all bots");
    }

    /// <summary>Leaves the level: the encounter and the level's players are dropped.</summary>
    internal void EndLevel()
    {
        StopAllCoroutines();
        m_bossEncounter.Reset();
        m_monstersSpawned.Clear();
        m_inLevel = false;
        m_levelTimer = 0f;
        m_endTimer = 0f;
        m_heroData = null;
        m_currentRoom = null;
    }

    private void Update()
    {
        if (!m_inLevel || SystemTime.Paused)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_bossEncounter.Tick(dt);
        if (!m_bossEncounter.Started)
        {
            m_levelTimer += dt;
            if (m_levelTimer >= LevelTime)
            {
                StartFinalBoss();
            }
            return;
        }
        if (m_bossEncounter.GetHeroWon().HasValue)
        {
            m_endTimer += dt;
            if (m_endTimer >= EndPause)
            {
                SystemMenu.ReturnToTitle();
            }
        }
    }

    /// <summary>The level is done: the run's final boss is fought, or with none the game ends.</summary>
    private void StartFinalBoss()
    {
        SystemGame game = Singleton<SystemGame>.Get;
        Boss boss = game != null ? game.GetNextBoss() : null;
        if (boss == null)
        {
            Debug.Log("No final boss; back to the title");
            SystemMenu.ReturnToTitle();
            return;
        }
        Debug.Log("Final boss encounter: " + boss.name);
        m_bossEncounter.Start(m_currentRoom, null, boss);
    }
}

/// <summary>
/// A boss fight: the boss room is put up beside the current room, the boss spawned into it, the hero
/// moved in, and the boss told the hero has entered.
/// </summary>
public class BossEncounter
{
    /// <summary>The vanilla bosses have no body in the stand-in: their fight ends in the hero's win after this.</summary>
    private const float VanillaFightTime = 10f;

    private bool m_active;
    private bool m_started;
    private bool m_entered;
    private bool m_heroInRoom;
    private float m_vanillaTimer;
    private Boss m_boss;
    private Room m_room;
    private bool? m_heroWon;

    public bool IsActive
    {
        get { return m_active; }
    }

    /// <summary>Whether an encounter was started in this level (it may have ended since).</summary>
    internal bool Started
    {
        get { return m_started; }
    }

    public Boss GetBoss()
    {
        return m_boss;
    }

    /// <summary>True when the hero won, false when the boss won, null while running.</summary>
    public bool? GetHeroWon()
    {
        return m_heroWon;
    }

    /// <summary>Starts the fight against <paramref name="bossPrefab"/> from <paramref name="currentRoom"/>;
    /// a null <paramref name="entryRoom"/> skips the entry room.</summary>
    public void Start(Room currentRoom, Room entryRoom, Boss bossPrefab)
    {
        SystemLevel host = Singleton<SystemLevel>.Get;
        if (host == null || bossPrefab == null)
        {
            return;
        }
        m_active = true;
        m_started = true;
        m_entered = false;
        m_vanillaTimer = 0f;
        m_heroWon = null;
        host.StartCoroutine(Run(currentRoom, bossPrefab));
    }

    internal void End(bool heroWon)
    {
        if (!m_active)
        {
            return;
        }
        m_active = false;
        m_heroWon = heroWon;
        Debug.Log(heroWon ? "Boss fight over: the hero won" : "Boss fight over: the boss won");
    }

    /// <summary>Drops the encounter (the level is left); its objects go with the scene.</summary>
    internal void Reset()
    {
        m_active = false;
        m_started = false;
        m_entered = false;
        m_boss = null;
        m_room = null;
        m_heroWon = null;
    }

    /// <summary>
    /// Per frame while the fight runs: the boss is told when the hero leaves its room and when it
    /// comes back, and a vanilla boss's stand-in fight runs out.
    /// </summary>
    internal void Tick(float dt)
    {
        if (!m_active || !m_entered || m_boss == null || m_room == null)
        {
            return;
        }
        GameObject hero = SystemLevel.GetHeroObject();
        bool inRoom = hero != null && m_room.IsPointInRoom(hero.transform.position);
        if (inRoom != m_heroInRoom)
        {
            m_heroInRoom = inRoom;
            if (inRoom)
            {
                m_boss.OnEnterBossRoom();
            }
            else
            {
                m_boss.OnExitBossRoom();
            }
        }
        if (m_boss.GetType() == typeof(Boss) && inRoom)
        {
            m_vanillaTimer += dt;
            if (m_vanillaTimer >= VanillaFightTime)
            {
                Singleton<SystemLevel>.Get.OnBossKilled();
            }
        }
    }

    private IEnumerator Run(Room currentRoom, Boss bossPrefab)
    {
        Room roomPrefab = bossPrefab.GetBossRoomPrefab();
        Vector3 at = (currentRoom != null ? currentRoom.transform.position : Vector3.zero) + new Vector3(0f, 400f, 0f);
        Room room = currentRoom;
        if (roomPrefab != null)
        {
            GameObject rg = UnityEngine.Object.Instantiate(roomPrefab.gameObject, at, Quaternion.identity);
            rg.SetActive(true);
            room = rg.GetComponent<Room>();
        }
        if (room == null)
        {
            m_active = false;
            yield break;
        }
        m_room = room;
        SystemLevel.SetCurrentRoom(room);
        Vector2 local = bossPrefab.GetBossPosition();
        Vector3 rp = room.transform.position;
        GameObject bg = room.SpawnInRoom(bossPrefab.gameObject, new Vector3(rp.x + local.x, rp.y + local.y, rp.z));
        m_boss = bg != null ? bg.GetComponent<Boss>() : null;
        if (m_boss == null)
        {
            m_active = false;
            yield break;
        }
        GameObject hero = SystemLevel.GetHeroObject();
        Player heroPlayer = hero != null ? hero.GetComponent<Player>() : null;
        if (heroPlayer != null)
        {
            heroPlayer.CallbackOnDie += OnHeroDied;
        }
        // The hero comes in at the bottom of the boss room.
        if (hero != null)
        {
            Vector2 c = room.m_cameraBounds.center;
            hero.transform.position = new Vector3(rp.x + c.x, rp.y + room.m_cameraBounds.yMin + 24f, hero.transform.position.z);
        }
        // The boss's own Start runs first (it builds its room), then it hears the hero come in.
        yield return null;
        yield return null;
        if (m_boss != null)
        {
            m_entered = true;
            m_heroInRoom = true;
            m_boss.OnEnterBossRoom();
        }
    }

    private void OnHeroDied(Player hero, DamageInfo damage)
    {
        if (m_active && m_boss != null)
        {
            m_boss.OnHeroKilled(hero, damage);
            End(false);
        }
    }
}

/// <summary>The game camera; it shakes on request.</summary>
public class CameraMain : MonoBehaviour
{
    public enum eShake
    {
        None,
        Small,
        Medium,
        Large,
        /// <summary>A small shake kept short.</summary>
        SmallShort,
    }

    private float m_shakeTimer;
    private eShake m_shake;

    public void Shake(float time, eShake type)
    {
        if (type == eShake.None || time <= 0f)
        {
            return;
        }
        m_shakeTimer = Mathf.Max(m_shakeTimer, time);
        m_shake = type;
    }

    private void Update()
    {
        if (m_shakeTimer > 0f)
        {
            m_shakeTimer -= Time.deltaTime;
        }
    }
}

/// <summary>A sound: its clips and how they play (volume, pitch, delay, camera shake, priority).</summary>
public class AudioCue : MonoBehaviour
{
    public AudioClip[] m_clips = new AudioClip[0];
    public float m_volume = 1f;
    public float m_pitchMin = 1f;
    public float m_pitchMax = 1f;
    public float m_clipVolumeMin = 1f;
    public float m_clipVolumeMax = 1f;
    public float m_startDelay;
    public float m_shakeTime;
    public CameraMain.eShake m_shakeType;
    public int m_priority = 128;
    public float m_noDuplicateTime = -1f;
}

/// <summary>Plays the cues of its object: one on spawn, and the clip sound events (AnimSound).</summary>
public class AudioCueSource : MonoBehaviour
{
    public AudioCue m_playOnSpawn;
    public bool m_stopOnDestroy;
    public List<AudioCue> m_cues = new List<AudioCue>();

    private void Start()
    {
        if (m_playOnSpawn != null)
        {
            SystemAudio.Play(m_playOnSpawn, transform);
        }
    }

    /// <summary>Clip event: the parameter is the cue's object.</summary>
    private void AnimSound(GameObject cueObject)
    {
        AudioCue cue = cueObject != null ? cueObject.GetComponent<AudioCue>() : null;
        if (cue != null)
        {
            SystemAudio.Play(cue, transform);
        }
    }
}

/// <summary>Plays cues. There is no audio output; each play is kept as a source object for its clip's time.</summary>
public static class SystemAudio
{
    private static readonly Dictionary<AudioCue, float> s_lastPlayed = new Dictionary<AudioCue, float>();

    public static AudioSource Play(AudioCue cue)
    {
        return Play(cue, null);
    }

    public static AudioSource Play(AudioCue cue, Transform at)
    {
        if (cue == null)
        {
            return null;
        }
        float last;
        if (cue.m_noDuplicateTime > 0f && s_lastPlayed.TryGetValue(cue, out last) && Time.time - last < cue.m_noDuplicateTime)
        {
            return null;
        }
        s_lastPlayed[cue] = Time.time;
        GameObject go = new GameObject("Sound_" + cue.name);
        if (at != null)
        {
            go.transform.position = at.position;
        }
        AudioSource src = go.AddComponent<AudioSource>();
        AudioClip clip = cue.m_clips != null && cue.m_clips.Length > 0
            ? cue.m_clips[UnityEngine.Random.Range(0, cue.m_clips.Length)] : null;
        src.clip = clip;
        src.volume = cue.m_volume * UnityEngine.Random.Range(cue.m_clipVolumeMin, cue.m_clipVolumeMax);
        src.pitch = UnityEngine.Random.Range(cue.m_pitchMin, cue.m_pitchMax);
        src.Play();
        CameraMain cam = SystemLevel.GetCamera();
        if (cam != null)
        {
            cam.Shake(cue.m_shakeTime, cue.m_shakeType);
        }
        UnityEngine.Object.Destroy(go, cue.m_startDelay + (clip != null ? clip.length : 0f) + 0.1f);
        return src;
    }

    public static void Stop(AudioSource source, float fadeTime)
    {
        if (source != null)
        {
            source.Stop();
            UnityEngine.Object.Destroy(source.gameObject, fadeTime);
        }
    }

    public static float GetClipVolume(AudioSource source)
    {
        return source != null ? source.volume : 0f;
    }

    public static void SetClipVolume(AudioSource source, float volume)
    {
        if (source != null)
        {
            source.volume = volume;
        }
    }
}

/// <summary>
/// Spawning and despawning pooled objects. A spawn is begun (the copy is made and woken), may be
/// told its spawner, and is then finalized.
/// </summary>
public static class ExtentionsMethodsPool
{
    public static GameObject SpawnBegin(this GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        go.name = prefab.name;
        go.SetActive(true);
        return go;
    }

    public static void SpawnFinalize(this GameObject go)
    {
        if (go != null && !go.activeSelf)
        {
            go.SetActive(true);
        }
    }

    public static GameObject Spawn(this GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = SpawnBegin(prefab, position, rotation);
        SpawnFinalize(go);
        return go;
    }

    public static void Despawn(this GameObject go)
    {
        if (go != null)
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

/// <summary>The players' setups: per player slot, the bodies it plays.</summary>
public class SystemPlayers : MonoBehaviour
{
    [SerializeField] private PlayerSetup[] m_playerSetup = new PlayerSetup[0];
}

/// <summary>
/// Starts the game: the systems, the camera, the content prefabs, then the title scene. The host
/// calls it once every plugin has woken.
/// </summary>
public static class GameBoot
{
    public static void Start()
    {
        SystemTime.Paused = false;
        SystemBalance.Reset();

        GameObject systems = new GameObject("GameSystems");
        UnityEngine.Object.DontDestroyOnLoad(systems);
        Singleton<SystemMain>.Set(systems.AddComponent<SystemMain>());
        Singleton<SystemLevel>.Set(systems.AddComponent<SystemLevel>());
        Singleton<SystemMenu>.Set(systems.AddComponent<SystemMenu>());
        Singleton<SystemGame>.Set(systems.AddComponent<SystemGame>());
        Constants constants = systems.AddComponent<Constants>();
        Singleton<Constants>.Set(constants);

        GameObject camera = new GameObject("MainCamera");
        UnityEngine.Object.DontDestroyOnLoad(camera);
        camera.AddComponent<Camera>();
        Singleton<SystemLevel>.Get.SetCamera(camera.AddComponent<CameraMain>());

        constants.m_bosses = Content.Build();
        SceneManager.LoadScene(Constants.SceneMenuMain);
    }
}
