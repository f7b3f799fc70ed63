// Stand-in for the game's content: the prefabs the plugins look up by name, made in code with the
// components, children and fields the plugins' builds check. Missing art is blank textures.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds every content prefab as an inactive, DontDestroyOnLoad root object, so
/// Resources.FindObjectsOfTypeAll finds it by name and nothing of it runs until it is copied.
/// </summary>
public static class Content
{
    /// <summary>The hero's body and a ghost's, copied into each level.</summary>
    internal static GameObject HeroPrefab;
    internal static GameObject GhostPrefab;

    // The stand-in hero's strength, tuned so the bot hero can win or lose a fight.
    private const float HeroHealth = 40f;
    private const float HeroDamage = 3f;

    // Layers as the game uses them.
    private const int LayerWall = 9;
    private const int LayerZone = 20;
    private const int LayerDamage = 13;
    private const int LayerDamagablePlayer = 14;
    private const int LayerPlayerBase = 16;

    /// <summary>Fallback sounds the plugins name; each is a root object with an AudioCue.</summary>
    private static readonly string[] s_sounds =
    {
        "SoundBossBIntro3", "SoundBossHydraBodyDeathStart", "SoundBossHydraDoorOpen1", "SoundBossGibWater",
        "SoundBossGrowl", "SoundDemonLordChargeSwoosh", "SoundDarkGuardianHandMagicStart", "SoundBeamLong",
        "SoundMouthOpen", "SoundBossBTakeDamage", "SoundBubbleHit", "SoundCrystalHit",
        "SoundFishWizardTurretBlowBubble", "SoundAscendGlitch",
    };

    /// <summary>Builds the content and returns the vanilla final bosses.</summary>
    public static Boss[] Build()
    {
        foreach (string s in s_sounds)
        {
            Root(s).AddComponent<AudioCue>();
        }
        AudioCue swipeSound = Root("SoundGuardianSwipe").AddComponent<AudioCue>();

        Effect("DespawnSmokePuff", 24, 24, 5, 12f);
        GameObject doorSeal = Root("RoomDoorSeal");
        Sprite(doorSeal, Atlas("RoomDoorSeal", 32, 48, 1), exPlane.Anchor.BotCenter);
        Box(doorSeal, new Vector3(32f, 12f, 50f), Vector3.zero, false);
        doorSeal.layer = LayerWall;
        GameObject heroWin = Effect("EffectHeroWin", 64, 64, 6, 10f);
        GameObject bossWin = Effect("EffectBossWin", 64, 64, 6, 10f);

        Room colosseum = Colosseum();
        Room entry = RoomPrefab("RoomBossHydraEntry", new Rect(-140.2435f, -72f, 280.487f, 179f));

        // Damage effects: each a DamageEffect (+ Effect) with its collider on the root.
        GameObject swipe = DamageFx("GuardianSwipe1", 64, 64, 6, 12f, swipeSound);
        Capsule(swipe, 10f, 60f, 0, Vector3.zero, true);
        GameObject hand = DamageFx("DFXHandBase", 48, 48, 6, 10f, null);
        Set(hand.GetComponent<DamageEffect>(), "m_damageRate", 0.5f);
        Capsule(hand, 8f, 30f, 0, new Vector3(0f, 4f, 0f), true);
        GameObject avoid = DamageFx("DFXBotAvoid-Minotaur", 32, 16, 1, 1f, null);
        Set(avoid.GetComponent<DamageEffect>(), "m_damage", 0f);
        Set(avoid.GetComponent<Effect>(), "m_destroyOnAnimEnd", false);
        Set(avoid.GetComponent<Effect>(), "m_destroyAfterTime", 1f);
        Box(avoid, new Vector3(20f, 10f, 10f), Vector3.zero, true);
        Set(avoid.GetComponent<DamageEffect>(), "m_spawnOnHit",
            new[] { new DamageEffectData { m_object = Find("DespawnSmokePuff") } });
        GameObject minoSwipe = DamageFx("MinotaurSwipe", 64, 64, 6, 12f, null);
        Capsule(minoSwipe, 12f, 64f, 0, Vector3.zero, true);
        GameObject shot = Projectile("DFXTrapProjectile1");

        // Bodies.
        Enemy("EnemyDarkGuardian", 40, 64, 6f, new Vector3(0f, 6f, 0f), 8f, swipe);
        Enemy("EnemyMinotaur", 48, 56, 8f, new Vector3(0f, 8f, 0f), 10f, minoSwipe, avoid);

        // The players of an all-bot game.
        GameObject heroSwipe = DamageFx("HeroSwipe", 40, 36, 4, 16f, null);
        Set(heroSwipe.GetComponent<DamageEffect>(), "m_damage", HeroDamage);
        // The hero's weapon is a magical one.
        Set(heroSwipe.GetComponent<DamageEffect>(), "m_magical", true);
        Box(heroSwipe, new Vector3(40f, 36f, 20f), Vector3.zero, true);
        HeroPrefab = Hero("PlayerHero", heroSwipe);
        GhostPrefab = Root("PlayerGhost");
        GhostPrefab.AddComponent<Player>();
        GhostPrefab.AddComponent<BotGhost>();

        // Traps.
        Trap("TrapProjectileSingle", shot, null);
        Trap("TrapBackWallSpout", shot, new[] { 270f });
        DragonContent(shot);

        // Bosses: BossHydra first, as the kit takes its entry room, door seal and bar.
        Boss hydra = BossPrefab("BossHydra", "Hydra", colosseum, entry, doorSeal, heroWin, bossWin);
        HealthBar(hydra.gameObject);
        Boss kourok = BossPrefab("BossKourok", "Kourok", colosseum, entry, doorSeal, heroWin, bossWin);
        Boss demon = BossPrefab("BossDemonLord", "Demon Lord", colosseum, entry, doorSeal, heroWin, bossWin);
        KrakenContent();
        GoblinContent();
        WizardContent();
        LabyrinthContent(shot);
        return new[] { hydra, kourok, demon };
    }

    // ---- objects -----------------------------------------------------------------------------

    /// <summary>A content root: inactive, kept across scenes.</summary>
    private static GameObject Root(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    private static GameObject Find(string name)
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (go != null && go.name == name && go.transform.parent == null)
            {
                return go;
            }
        }
        return null;
    }

    /// <summary>Writes a field by name, declared on the type or a base.</summary>
    private static void Set(object o, string field, object value)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                            | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                f.SetValue(o, value);
                return;
            }
        }
        throw new MissingFieldException(o.GetType().Name, field);
    }

    private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center, bool trigger)
    {
        BoxCollider b = go.AddComponent<BoxCollider>();
        b.size = size;
        b.center = center;
        b.isTrigger = trigger;
        return b;
    }

    private static CapsuleCollider Capsule(GameObject go, float radius, float height, int direction, Vector3 center,
                                           bool trigger)
    {
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.radius = radius;
        c.height = height;
        c.direction = direction;
        c.center = center;
        c.isTrigger = trigger;
        return c;
    }

    // ---- art ---------------------------------------------------------------------------------

    /// <summary>A blank atlas of <paramref name="frames"/> frames of w x h in one row, on its own material.</summary>
    private static exAtlas Atlas(string name, int w, int h, int frames)
    {
        Texture2D tex = new Texture2D(w * frames, h);
        tex.name = name + "_tex";
        Material mat = new Material(Shader.Find("ex2D/Alpha Blended"));
        mat.name = name + "_mat";
        mat.mainTexture = tex;
        exAtlas atlas = ScriptableObject.CreateInstance<exAtlas>();
        atlas.name = name;
        atlas.texture = tex;
        atlas.material = mat;
        atlas.elements = new exAtlas.Element[frames];
        for (int i = 0; i < frames; i++)
        {
            atlas.elements[i] = new exAtlas.Element
            {
                name = name + "_" + i,
                originalWidth = w,
                originalHeight = h,
                trimRect = new Rect(0f, 0f, w, h),
                coords = new Rect((float)i / frames, 0f, 1f / frames, 1f),
                rotated = false,
            };
        }
        return atlas;
    }

    /// <summary>A clip over <paramref name="count"/> atlas frames from <paramref name="first"/>.</summary>
    private static exSpriteAnimClip Clip(string name, exAtlas atlas, int first, int count, float fps, WrapMode wrap,
                                         params exSpriteAnimClip.EventInfo[] events)
    {
        exSpriteAnimClip clip = ScriptableObject.CreateInstance<exSpriteAnimClip>();
        clip.name = name;
        clip.wrapMode = wrap;
        clip.sampleRate = 60f;
        clip.length = count / fps;
        for (int i = 0; i < count; i++)
        {
            clip.frameInfos.Add(new exSpriteAnimClip.FrameInfo { atlas = atlas, index = first + i, length = 1f / fps });
        }
        clip.eventInfos.AddRange(events);
        return clip;
    }

    private static exSpriteAnimClip.EventInfo Event(float time, string method)
    {
        return new exSpriteAnimClip.EventInfo { time = time, methodName = method };
    }

    private static exSpriteAnimClip.EventInfo Event(float time, string method, int value)
    {
        return new exSpriteAnimClip.EventInfo
        {
            time = time,
            methodName = method,
            paramType = exSpriteAnimClip.EventInfo.ParamType.Int,
            intParam = value,
        };
    }

    private static exSpriteAnimClip.EventInfo Sound(float time, AudioCue cue)
    {
        return new exSpriteAnimClip.EventInfo
        {
            time = time,
            methodName = "AnimSound",
            paramType = exSpriteAnimClip.EventInfo.ParamType.Object,
            objectParam = cue.gameObject,
        };
    }

    private static exSprite Sprite(GameObject go, exAtlas atlas, exPlane.Anchor anchor)
    {
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        exSprite s = go.AddComponent<exSprite>();
        s.anchor = anchor;
        s.SetSprite(atlas, 0, true);
        return s;
    }

    private static exSpriteAnimation Animation(GameObject go, exSpriteAnimClip def, params exSpriteAnimClip[] clips)
    {
        exSpriteAnimation a = go.AddComponent<exSpriteAnimation>();
        a.defaultAnimation = def;
        a.AddAnimation(def);
        foreach (exSpriteAnimClip c in clips)
        {
            a.AddAnimation(c);
        }
        return a;
    }

    // ---- prefabs -----------------------------------------------------------------------------

    /// <summary>A visual that plays once and goes.</summary>
    private static GameObject Effect(string name, int w, int h, int frames, float fps)
    {
        GameObject go = Root(name);
        exAtlas atlas = Atlas(name, w, h, frames);
        Sprite(go, atlas, exPlane.Anchor.BotCenter);
        exSpriteAnimClip clip = Clip(name, atlas, 0, frames, fps, WrapMode.Once);
        Animation(go, clip);
        Effect e = go.AddComponent<Effect>();
        Set(e, "m_destroyOnAnimEnd", true);
        Set(e, "m_animationDefault", clip);
        return go;
    }

    /// <summary>A damaging effect: sprite and clip, DamageEffect and Effect, on the damage layer.</summary>
    private static GameObject DamageFx(string name, int w, int h, int frames, float fps, AudioCue sound)
    {
        GameObject go = Effect(name, w, h, frames, fps);
        go.layer = LayerDamage;
        if (sound != null)
        {
            go.GetComponent<exSpriteAnimation>().defaultAnimation.eventInfos.Add(Sound(0f, sound));
            go.AddComponent<AudioCueSource>();
        }
        go.AddComponent<DamageEffect>();
        return go;
    }

    /// <summary>A flying shot: its collision waits for the clip's AnimDamageOn, it moves and trails.</summary>
    private static GameObject Projectile(string name)
    {
        GameObject go = Root(name);
        go.layer = LayerDamage;
        exAtlas atlas = Atlas(name, 16, 16, 4);
        Sprite(go, atlas, exPlane.Anchor.MidCenter);
        exSpriteAnimClip clip = Clip(name, atlas, 0, 4, 12f, WrapMode.Loop, Event(0.05f, "AnimDamageOn"));
        Animation(go, clip);
        DamageEffect d = go.AddComponent<DamageEffect>();
        Set(d, "m_collisionOnAtStart", false);
        Set(d, "m_destroyOnHit", true);
        Effect e = go.AddComponent<Effect>();
        Set(e, "m_animationDefault", clip);
        Set(e, "m_destroyAfterTime", 3f);
        Set(e, "m_offsetY", new MinMaxRange(-2f, 2f));
        ParticleMotion m = go.AddComponent<ParticleMotion>();
        Set(m, "m_speed", new MinMaxRange(120f));
        Set(m, "m_trailObject", Child(go, "Trail", Vector3.zero));
        go.AddComponent<SphereCollider>().radius = 5f;
        go.GetComponent<SphereCollider>().isTrigger = true;
        return go;
    }

    /// <summary>The overhead bar child: "GUIHealthBar" with a hidden "Container".</summary>
    private static GUIHealthBar HealthBar(GameObject owner)
    {
        GameObject bar = Child(owner, "GUIHealthBar", new Vector3(0f, 70f, -20f));
        GameObject container = Child(bar, "Container", Vector3.zero);
        container.SetActive(false);
        GUIHealthBar gui = bar.AddComponent<GUIHealthBar>();
        gui.m_container = container;
        gui.m_showTime = 2f;
        gui.m_health = owner.GetComponent<Health>();
        return gui;
    }

    /// <summary>
    /// A monster body: Player, Health, PlayerMovement, status manager, Attacks, a Rigidbody and a
    /// capsule, a sprite with idle/run/dead/attack clips, a PropFodder (ghosts possess monsters), a
    /// "HitZone" box child and an overhead bar. Its attack spawns <paramref name="effects"/>[0].
    /// </summary>
    private static GameObject Enemy(string name, int w, int h, float radius, Vector3 capsuleCentre, float health,
                                    params GameObject[] effects)
    {
        GameObject go = Root(name);
        go.layer = LayerPlayerBase;
        exAtlas atlas = Atlas(name, w, h, 16);
        Sprite(go, atlas, exPlane.Anchor.BotCenter);
        exSpriteAnimClip idle = Clip(name + "_idle", atlas, 0, 4, 6f, WrapMode.Loop);
        exSpriteAnimClip run = Clip(name + "_run", atlas, 4, 4, 10f, WrapMode.Loop);
        exSpriteAnimClip dead = Clip(name + "_dead", atlas, 8, 4, 8f, WrapMode.ClampForever);
        exSpriteAnimClip attack = Clip(name + "_attack", atlas, 12, 4, 8f, WrapMode.Once, Event(0.25f, "AnimAttack", 0));
        Animation(go, idle, run, dead, attack);

        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.mass = 100f;
        Capsule(go, radius, radius * 3f, 0, capsuleCentre, false);

        Player p = go.AddComponent<Player>();
        Set(p, "m_animationIdle", idle);
        Set(p, "m_animationRun", run);
        Set(p, "m_animationDead", dead);
        Set(p, "m_attacks", new List<AttackData>
        {
            new AttackData
            {
                m_animationFront = attack,
                m_cooldown = 1.5f,
                m_moveInputRatioMax = 0.2f,
                m_botData = new BotAttackData { m_rangeInner = 0f, m_rangeOuter = 40f },
            },
        });
        List<DamageEffectData> fx = new List<DamageEffectData>();
        foreach (GameObject e in effects)
        {
            fx.Add(new DamageEffectData { m_object = e, m_offsetX = new MinMaxRange(16f), m_offsetY = new MinMaxRange(8f) });
        }
        Set(p, "m_attackDamageEffects", fx);
        Set(p, "m_attackSpawnNode", new Vector2(0f, 12f));
        Set(p, "m_shadowPrefab", Shadow("ShadowSmall"));
        Set(p, "m_spawnOnHit", new DamageEffectData[0]);

        Health hp = go.AddComponent<Health>();
        Set(hp, "m_healthMax", health);
        go.AddComponent<PlayerMovement>();
        go.AddComponent<PlayerStatusManager>();
        go.AddComponent<Attacks>();
        go.AddComponent<PropFodder>();

        GameObject zone = Child(go, "HitZone", new Vector3(0f, h * 0.4f, 0f));
        zone.layer = LayerDamagablePlayer;
        Box(zone, new Vector3(w * 0.6f, h * 0.7f, 20f), Vector3.zero, true);
        zone.AddComponent<HitZone>();
        HealthBar(go);
        return go;
    }

    /// <summary>
    /// The hero: a monster-like body driven by BotHero, whose one attack spawns <paramref name="swipe"/>
    /// in front of it at the clip's AnimAttack event. No PropFodder: ghosts don't possess the hero.
    /// </summary>
    private static GameObject Hero(string name, GameObject swipe)
    {
        GameObject go = Root(name);
        go.layer = LayerPlayerBase;
        exAtlas atlas = Atlas(name, 24, 32, 16);
        Sprite(go, atlas, exPlane.Anchor.BotCenter);
        exSpriteAnimClip idle = Clip(name + "_idle", atlas, 0, 4, 6f, WrapMode.Loop);
        exSpriteAnimClip run = Clip(name + "_run", atlas, 4, 4, 10f, WrapMode.Loop);
        exSpriteAnimClip dead = Clip(name + "_dead", atlas, 8, 4, 8f, WrapMode.ClampForever);
        exSpriteAnimClip attack = Clip(name + "_attack", atlas, 12, 4, 12f, WrapMode.Once, Event(0.08f, "AnimAttack", 0));
        Animation(go, idle, run, dead, attack);

        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        Capsule(go, 5f, 15f, 0, new Vector3(0f, 5f, 0f), false);

        Player p = go.AddComponent<Player>();
        Set(p, "m_animationIdle", idle);
        Set(p, "m_animationRun", run);
        Set(p, "m_animationDead", dead);
        Set(p, "m_attacks", new List<AttackData>
        {
            new AttackData
            {
                m_animationFront = attack,
                m_cooldown = 0.45f,
                m_botData = new BotAttackData { m_rangeInner = 0f, m_rangeOuter = 22f },
            },
        });
        Set(p, "m_attackDamageEffects", new List<DamageEffectData>
        {
            new DamageEffectData { m_object = swipe, m_offsetX = new MinMaxRange(14f), m_offsetY = new MinMaxRange(0f) },
        });
        Set(p, "m_attackSpawnNode", new Vector2(0f, 10f));
        Health hp = go.AddComponent<Health>();
        Set(hp, "m_healthMax", HeroHealth);
        go.AddComponent<PlayerMovement>();
        Set(go.GetComponent<PlayerMovement>(), "m_speedMax", 70f);
        go.AddComponent<PlayerStatusManager>();
        go.AddComponent<Attacks>();
        go.AddComponent<BotHero>();

        GameObject zone = Child(go, "HitZone", new Vector3(0f, 12f, 0f));
        zone.layer = LayerDamagablePlayer;
        Box(zone, new Vector3(14f, 22f, 20f), Vector3.zero, true);
        zone.AddComponent<HitZone>();
        return go;
    }

    /// <summary>
    /// A trap a ghost works: PropTrap, AnimStateMachine (Inactive, Activate, Active, Action,
    /// Deactivate) over clips named "name_state" plus "name_greyedOut", Attacks, BotTrap, and a root
    /// enter trigger on the zone layer. Its one attack's clip is the action clip, whose AnimAttack
    /// event spawns <paramref name="effect"/>.
    /// </summary>
    private static GameObject Trap(string name, GameObject effect, float[] angles)
    {
        GameObject go = Root(name);
        go.layer = LayerZone;
        exAtlas atlas = Atlas(name, 32, 32, 12);
        Sprite(go, atlas, exPlane.Anchor.BotCenter);
        exSpriteAnimClip inactive = Clip(name + "_inactive", atlas, 0, 2, 4f, WrapMode.Loop);
        exSpriteAnimClip activate = Clip(name + "_activate", atlas, 2, 2, 8f, WrapMode.Once);
        exSpriteAnimClip active = Clip(name + "_active", atlas, 4, 2, 6f, WrapMode.Loop);
        exSpriteAnimClip action = Clip(name + "_action", atlas, 6, 3, 10f, WrapMode.Once, Event(0.1f, "AnimAttack", 0));
        exSpriteAnimClip deactivate = Clip(name + "_deactivate", atlas, 9, 2, 8f, WrapMode.Once);
        exSpriteAnimClip greyed = Clip(name + "_greyedOut", atlas, 11, 1, 6f, WrapMode.Loop);
        Animation(go, inactive, activate, active, action, deactivate, greyed);

        AnimStateMachine states = go.AddComponent<AnimStateMachine>();
        Set(states, "m_states", new List<AnimState>
        {
            new AnimState { m_name = "Inactive", m_animation = inactive },
            new AnimState { m_name = "Activate", m_animation = activate, m_nextState = "Active" },
            new AnimState { m_name = "Active", m_animation = active },
            new AnimState { m_name = "Action", m_animation = action, m_nextState = "Active" },
            new AnimState { m_name = "Deactivate", m_animation = deactivate, m_nextState = "Inactive" },
        });

        PropTrap trap = go.AddComponent<PropTrap>();
        Set(trap, "m_attacks", new List<AttackData>
        {
            new AttackData
            {
                m_animationFront = action,
                m_cooldown = 1.5f,
                m_botData = new BotAttackData { m_rangeInner = 0f, m_rangeOuter = 160f },
            },
        });
        Set(trap, "m_attackDamageEffects", new List<DamageEffectData>
        {
            new DamageEffectData { m_object = effect, m_rotateOffsetX = true },
        });
        Set(trap, "m_attackAnglesList", angles ?? new float[0]);
        Set(trap, "m_attackAngleInitial", angles != null && angles.Length > 0 ? angles[0] : 0f);
        Set(trap, "m_attackSpawnNode", new Vector2(0f, 12f));
        Set(trap, "m_actionableIndicatorOffset", 24f);
        GameObject indicator = Child(go, "ActionableIndicator", new Vector3(0f, 24f, 0f));
        indicator.layer = 0;
        Set(trap, "m_actionableIndicator", indicator);
        GameObject direction = Child(go, "DirectionIndicator", Vector3.zero);
        direction.layer = 0;
        direction.SetActive(false);
        Set(trap, "m_directionIndicator", direction);
        go.AddComponent<Attacks>();
        go.AddComponent<BotTrap>();
        // The ghost enter zone: it holds a disc of 10 around the feet, where a bot ghost presses.
        Box(go, new Vector3(40f, 40f, 50f), new Vector3(0f, 8f, 0f), true);
        return go;
    }

    private static Room RoomPrefab(string name, Rect bounds)
    {
        GameObject go = Root(name);
        Room room = go.AddComponent<Room>();
        room.m_cameraBounds = bounds;
        GameObject walls = Child(go, "Walls", Vector3.zero);
        walls.layer = LayerWall;
        room.m_wallContainer = walls;
        // Four walls just outside the bounds.
        AddWall(walls, new Rect(bounds.xMin - 8f, bounds.yMin - 8f, bounds.width + 16f, 8f));
        AddWall(walls, new Rect(bounds.xMin - 8f, bounds.yMax, bounds.width + 16f, 8f));
        AddWall(walls, new Rect(bounds.xMin - 8f, bounds.yMin, 8f, bounds.height));
        AddWall(walls, new Rect(bounds.xMax, bounds.yMin, 8f, bounds.height));
        return room;
    }

    private static void AddWall(GameObject walls, Rect r)
    {
        GameObject w = Child(walls, "Wall", new Vector3(r.center.x, r.center.y, 0f));
        Box(w, new Vector3(r.width, r.height, 50f), Vector3.zero, false);
    }

    /// <summary>The arena of BossHydra: its bounds, a back wall, and four prop groups.</summary>
    private static Room Colosseum()
    {
        Room room = RoomPrefab("RoomBossHydra_Colosseum", new Rect(-140.2435f, -72f, 280.487f, 179f));
        GameObject go = room.gameObject;
        GameObject back = Child(go, "BackWallArt", new Vector3(0f, 80f, 10f));
        Sprite(back, Atlas("ColosseumBackWall", 280, 48, 1), exPlane.Anchor.BotCenter);
        exAtlas props = Atlas("ColosseumProps", 24, 32, 1);
        string[] groups = { "PropsF", "PropsL", "PropsR", "PropsB" };
        Vector3[] at = { new Vector3(0f, -60f, 0f), new Vector3(-120f, 0f, 0f), new Vector3(120f, 0f, 0f), new Vector3(0f, 90f, 0f) };
        for (int i = 0; i < groups.Length; i++)
        {
            GameObject g = Child(go, groups[i], Vector3.zero);
            GameObject prop = Child(g, "Pillar", at[i]);
            Sprite(prop, props, exPlane.Anchor.BotCenter);
            Box(prop, new Vector3(16f, 8f, 50f), Vector3.zero, false);
        }
        return room;
    }

    /// <summary>A vanilla final boss: its rooms, where it stands, the door seal and the win effects.</summary>
    private static Boss BossPrefab(string name, string displayName, Room bossRoom, Room entryRoom, GameObject doorSeal,
                                   GameObject heroWin, GameObject bossWin)
    {
        GameObject go = Root(name);
        SpawnGroup entryProps = Child(go, "EntryRoomProps", Vector3.zero).AddComponent<SpawnGroup>();
        Boss b = go.AddComponent<Boss>();
        Set(b, "m_displayName", displayName);
        Set(b, "m_bossRoom", bossRoom);
        Set(b, "m_entryRoom", entryRoom);
        Set(b, "m_bossPosition", new Vector2(0f, 44f));
        Set(b, "m_entryRoomProps", entryProps);
        Set(b, "m_playerEntryRoomOffset", new Vector2(0f, -60f));
        Set(b, "m_roomDoorSealPrefab", doorSeal);
        Set(b, "m_heroWinEffect", heroWin);
        Set(b, "m_heroWinEffectDelay", 1f);
        Set(b, "m_bossWinEffect", bossWin);
        Set(b, "m_bossWinEffectDelay", 1f);
        return b;
    }

    // ---- the octopus and the deck's traps and effects (Hafgufa's prefabs) -----------------

    /// <summary>
    /// The octopus head body with its tentacle strike, the side wall spouts, a
    /// wall-bouncing shot, an invisible foot slam, the tentacle base strike, the dotted line dot
    /// and the splash of an opened boss.
    /// </summary>
    private static void KrakenContent()
    {
        GameObject tentacle = DamageFx("DFX_octHead_tentacleAttackTinted", 40, 24, 5, 12f, null);
        Box(tentacle, new Vector3(40f, 24f, 20f), Vector3.zero, true);
        GameObject slam = DamageFx("DFX_InvisibleFootSlam", 32, 16, 3, 12f, null);
        slam.GetComponent<exSprite>().enabled = false;
        Box(slam, new Vector3(32f, 16f, 20f), Vector3.zero, true);
        GameObject tentacleBase = DamageFx("DFX_tentacleBase", 16, 32, 6, 12f, null);
        Box(tentacleBase, new Vector3(12f, 24f, 20f), new Vector3(0f, 12f, 0f), true);

        GameObject shot = Projectile("DFXTrapProjectile3");
        Set(shot.GetComponent<ParticleMotion>(), "m_bounce", 0.5f);
        Set(shot.GetComponent<ParticleMotion>(), "m_layerMask", (LayerMask)((1 << LayerWall) | (1 << 24)));

        Effect("DottedLineDot", 4, 4, 1, 1f);
        Effect("BossVulnSplash", 48, 32, 6, 12f);

        Enemy("EnemyOctopusHead", 48, 48, 6f, new Vector3(0f, 6f, 0f), 12f, tentacle);
        Trap("TrapSideWallWideSpoutLeft", shot, new[] { 0f });
        Trap("TrapSideWallWideSpoutRight", shot, new[] { 180f });
    }

    // ---- the dragon's lair -------------------------------------------------------------------

    /// <summary>
    /// The small dragon and its bite, a fodder mouth, the flame thrower's shot, a lava pool, and two
    /// traps: the flame column (four ways, its action a burst of 24 puffs stepping out along the aim,
    /// with the kind's shared data) and the central single projectile trap.
    /// </summary>
    private static void DragonContent(GameObject shot)
    {
        GameObject bite = DamageFx("DamageDragonBite", 40, 24, 4, 12f, null);
        Box(bite, new Vector3(30f, 16f, 20f), Vector3.zero, true);
        Enemy("EnemySmallDragon", 64, 48, 6f, new Vector3(0f, 6f, 0f), 12f, bite);
        Enemy("EnemyFodderDemonMouth", 32, 32, 6f, new Vector3(0f, 6f, 0f), 6f, bite);
        Projectile("FlameThrowerProjectile");
        GameObject lava = DamageFx("DFX_Lava", 34, 14, 4, 6f, null);
        Set(lava.GetComponent<DamageEffect>(), "m_damageRate", 0.5f);
        Set(lava.GetComponent<Effect>(), "m_destroyOnAnimEnd", false);
        lava.AddComponent<SphereCollider>().radius = 7f;
        lava.GetComponent<SphereCollider>().isTrigger = true;

        GameObject puff = DamageFx("DFXFlameColumnPuff", 16, 16, 4, 12f, null);
        Box(puff, new Vector3(10f, 10f, 20f), Vector3.zero, true);
        Set(puff.GetComponent<DamageEffect>(), "m_damage", 0.25f);
        GameObject column = Trap("TrapFlameColumn", puff, new[] { 0f, 90f, 180f, 270f });
        PropTrap trap = column.GetComponent<PropTrap>();
        trap.GetAttackDamageEffects()[0].m_offsetX = new MinMaxRange(6f, 60f);
        exSpriteAnimClip action = trap.GetAttacks()[0].m_animationFront;
        action.eventInfos.Clear();
        for (int i = 0; i < 24; i++)
        {
            action.eventInfos.Add(Event(0.1f + i * 0.125f, "AnimAttack", 0));
        }
        // Three frames of a second each: the burst fits in the clip.
        foreach (exSpriteAnimClip.FrameInfo f in action.frameInfos)
        {
            f.length = 1f;
        }
        action.length = action.frameInfos.Count;
        PropTrapData shared = ScriptableObject.CreateInstance<PropTrapData>();
        shared.name = "TrapFlameColumnData";
        shared.m_actionableIndicator = column.transform.Find("ActionableIndicator").gameObject;
        Set(trap, "m_sharedData", shared);
        Trap("TrapProjectileSingleCentral", shot, null);
    }

    // ---- goblins ----------------------------------------------------------------------------

    /// <summary>
    /// The goblins' prefabs: the goblin body, its swipe, bombs and thrown dagger, the mine cart's roll, the
    /// spike, saw and yellow dropper traps, and the troll's bot-avoid marker.
    /// </summary>
    private static void GoblinContent()
    {
        GameObject orcSwipe = DamageFx("OrcSwipe", 48, 48, 5, 12f, null);
        Capsule(orcSwipe, 10f, 44f, 0, Vector3.zero, true);
        Enemy("EnemyGoblin", 32, 40, 6f, new Vector3(0f, 6f, 0f), 6f, orcSwipe);

        GameObject spikes = DamageFx("DFX_InvisibleFloorSpikes", 32, 16, 1, 1f, null);
        Set(spikes.GetComponent<Effect>(), "m_destroyOnAnimEnd", false);
        Set(spikes.GetComponent<Effect>(), "m_destroyAfterTime", 0.5f);
        Box(spikes, new Vector3(24f, 12f, 50f), Vector3.zero, true);
        GameObject blast = DamageFx("Effect_BombExplosion", 48, 48, 6, 12f, null);
        SphereCollider reach = blast.AddComponent<SphereCollider>();
        reach.radius = 11f;
        reach.isTrigger = true;
        GameObject roll = DamageFx("DFX_MineCart1Roll", 32, 24, 4, 10f, null);
        Set(roll.GetComponent<DamageEffect>(), "m_collisionOnAtStart", false);
        roll.AddComponent<ParticleMotion>();
        Box(roll, new Vector3(24f, 16f, 50f), Vector3.zero, true);

        GameObject dagger = Projectile("GoblinDaggerProjectile");
        Set(dagger.GetComponent<DamageEffect>(), "m_contactData",
            new List<ContactData> { new ContactData { m_destroyOnHit = true } });
        Set(dagger.GetComponent<Effect>(), "m_freeRotate", true);
        GameObject bomb = Effect("Bomb", 16, 16, 4, 8f);
        Set(bomb.GetComponent<Effect>(), "m_spawnOnDestroy", blast);
        bomb.AddComponent<SphereCollider>().radius = 6f;

        GameObject avoid = DamageFx("DFXBotAvoid-Troll", 32, 16, 1, 1f, null);
        Set(avoid.GetComponent<DamageEffect>(), "m_damage", 0f);
        Set(avoid.GetComponent<Effect>(), "m_destroyOnAnimEnd", false);
        Set(avoid.GetComponent<Effect>(), "m_destroyAfterTime", 1f);
        Box(avoid, new Vector3(24f, 12f, 10f), Vector3.zero, true);

        Trap("TrapFloorSpikes_BelowMedium", spikes, null).AddComponent<DepthHandler>();
        Trap("TrapFloorSawSmall", spikes, null);
        Trap("TrapGenericYellow", spikes, null);
    }

    // ---- the tower's content -----------------------------------------------------------------

    /// <summary>The body shadow prefab of that name, made once.</summary>
    private static PlayerShadow Shadow(string name)
    {
        GameObject go = Find(name);
        return go != null ? go.GetComponent<PlayerShadow>() : Root(name).AddComponent<PlayerShadow>();
    }

    /// <summary>
    /// The skeleton mage and its bolt, the shockwave, the gargoyle's slowing bolt and the goo slow it
    /// carries, the floor spikes' bot and base, the teleport smoke, the dotted line and the large shadow.
    /// </summary>
    private static void WizardContent()
    {
        Shadow("ShadowLarge");
        Effect("FX_PriestessTeleportSmokeDropper", 32, 32, 6, 12f);
        Effect("FX_DottedLineDropper", 8, 8, 4, 12f);

        GameObject mageBolt = TrailedProjectile("DFX_skelMageNewProjectile");
        // The mage's bolt hurts from its first frame.
        Set(mageBolt.GetComponent<DamageEffect>(), "m_collisionOnAtStart", true);
        Enemy("EnemySkeletonMage", 32, 48, 5f, new Vector3(0f, 5f, 0f), 8f, mageBolt);

        // The shockwave: its root hits, and so does each ring child.
        GameObject wave = DamageFx("Shockwave", 64, 32, 6, 12f, null);
        Capsule(wave, 20f, 60f, 0, Vector3.zero, true);
        GameObject ring = Child(wave, "ShockwaveRing", Vector3.zero);
        ring.AddComponent<DamageEffect>();
        Capsule(ring, 28f, 80f, 0, Vector3.zero, true);

        GameObject goo = Root("StatusGhoulGooSlowed");
        Status slow = goo.AddComponent<Status>();
        slow.m_class = "GhoulGoo";
        slow.m_duration = 3f;
        slow.m_modifiers.Add(new PlayerModifier
        {
            m_modify = PlayerModifier.eType.HeroSpeed,
            m_type = ValueModifier.eModifierType.MULTIPLY,
            m_value = 0.5f,
        });
        GameObject gooBolt = TrailedProjectile("DFX_Gargoyle_Projectile3");
        Set(gooBolt.GetComponent<DamageEffect>(), "m_status", slow);
        Set(gooBolt.GetComponent<DamageEffect>(), "m_statusChance", 0.5f);

        // The floor spikes (made with the goblins' traps) leave their bot after an attack; their base is solid to bodies.
        GameObject spikeTrap = Find("TrapFloorSpikes_BelowMedium");
        Set(spikeTrap.GetComponent<BotTrap>(), "m_exitTrapAfterAttack", true);
        GameObject solid = Child(spikeTrap, "SpikeBase", Vector3.zero);
        solid.layer = 24;
        Box(solid, new Vector3(28f, 10f, 50f), Vector3.zero, false);
    }

    /// <summary>A flying shot with a trail prefab of its own (drawn and animated), which ends on walls.</summary>
    private static GameObject TrailedProjectile(string name)
    {
        GameObject go = Projectile(name);
        UnityEngine.Object.DestroyImmediate(go.transform.Find("Trail").gameObject);
        GameObject trail = Root(name + "Trail");
        exAtlas atlas = Atlas(name + "Trail", 8, 8, 4);
        Sprite(trail, atlas, exPlane.Anchor.MidCenter);
        Animation(trail, Clip(name + "Trail", atlas, 0, 4, 12f, WrapMode.Loop));
        Set(go.GetComponent<ParticleMotion>(), "m_trailObject", trail);
        go.GetComponent<DamageEffect>().m_contactData.Add(new ContactData
        {
            m_layerMask = (1 << LayerWall) | (1 << 24),
            m_destroyOnHit = true,
        });
        return go;
    }

    // ---- the labyrinth's content --------------------------------------------------------------

    /// <summary>
    /// What the Labyrinth's build clones: the Minotaur's charge and the troll's shockwave, the
    /// plunger and the trap kinds its groups use (the flame column is the dragon's), the effects of
    /// the charge, and a sprite on the colosseum whose material the walls take.
    /// </summary>
    private static void LabyrinthContent(GameObject shot)
    {
        GameObject charge = DamageFx("DamageMinotaurCharge", 48, 32, 4, 12f, null);
        Capsule(charge, 8f, 24f, 0, Vector3.zero, true);
        GameObject shock = DamageFx("TrollRockShockwave", 64, 32, 6, 12f, null);
        Capsule(shock, 14f, 56f, 0, Vector3.zero, true);
        foreach (string fx in new[] { "DottedLineDropper", "SmokePuffMinotaurDashLow", "FX_SmashDust", "FX_StatueSmashedDebris_Medium" })
        {
            Effect(fx, 16, 16, 4, 12f);
        }
        float[] axes = { 0f, 90f, 180f, 270f };
        Trap("TrapPlunger", shot, null);
        Trap("TrapTwoWaySpoutVert", shot, new[] { 90f, 270f });
        Trap("TrapSpikeBlock", shot, new[] { 0f, 180f });
        Trap("TrapSpearLarge", Projectile("FXSpearLargeDropper"), axes);
        Trap("TrapProjectileBouncer", shot, axes);
        Sprite(Find("RoomBossHydra_Colosseum"), Atlas("ColosseumFloor", 280, 180, 1), exPlane.Anchor.MidCenter);
    }
}
