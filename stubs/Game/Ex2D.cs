// Stand-in for the game's 2D sprite library (ex2D): planes with an anchor, sprites drawn from an
// atlas, sprite animation clips with frame events, and the component that plays them.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A flat quad with an anchor and an offset; the base of every ex2D sprite.</summary>
public class exPlane : MonoBehaviour
{
    /// <summary>Where the quad's pivot sits on the quad.</summary>
    public enum Anchor
    {
        TopLeft,
        TopCenter,
        TopRight,
        MidLeft,
        MidCenter,
        MidRight,
        BotLeft,
        BotCenter,
        BotRight,
    }

    public Anchor anchor = Anchor.MidCenter;
    public Vector2 offset;
    public float width;
    public float height;

    /// <summary>The quad in local units, after anchor and offset.</summary>
    public Rect boundingRect
    {
        get
        {
            int col = (int)anchor % 3;      // 0 left, 1 centre, 2 right
            int row = (int)anchor / 3;      // 0 top, 1 middle, 2 bottom
            float x = -width * 0.5f * col;
            float y = -height * (1f - 0.5f * row);
            return new Rect(x + offset.x, y + offset.y, width, height);
        }
    }
}

/// <summary>One element of an atlas drawn on a plane.</summary>
public class exSprite : exPlane
{
    public exAtlas atlas;
    public int index = -1;
    public Color color = Color.white;
    public Vector2 scale = Vector2.one;

    /// <summary>Shows element <paramref name="index"/> of <paramref name="atlas"/>; the size follows the
    /// element when <paramref name="useAtlasSize"/> is set or no size was given yet.</summary>
    public void SetSprite(exAtlas atlas, int index, bool useAtlasSize = true)
    {
        this.atlas = atlas;
        this.index = index;
        if (atlas == null || atlas.elements == null || index < 0 || index >= atlas.elements.Length)
        {
            return;
        }
        exAtlas.Element e = atlas.elements[index];
        if (e != null && (useAtlasSize || width == 0f || height == 0f))
        {
            width = e.originalWidth;
            height = e.originalHeight;
        }
    }
}

/// <summary>A packed texture with its material and the rectangles of its elements.</summary>
public class exAtlas : ScriptableObject
{
    [Serializable]
    public class Element
    {
        public string name;
        public int originalWidth;
        public int originalHeight;
        public Rect trimRect;
        public Rect coords;
        public bool rotated;
    }

    public Texture2D texture;
    public Material material;
    public Element[] elements = new Element[0];
}

/// <summary>A sprite animation: frames from atlases, frame events, and how it ends.</summary>
public class exSpriteAnimClip : ScriptableObject
{
    /// <summary>What happens when a clip that does not loop reaches its end.</summary>
    public enum StopAction
    {
        DoNothing,
        DefaultAnim,
        Hide,
        Destroy,
    }

    [Serializable]
    public class FrameInfo
    {
        public exAtlas atlas;
        public int index;
        public float length;
    }

    /// <summary>A message sent to the animated object when the clip's time passes <see cref="time"/>.</summary>
    [Serializable]
    public class EventInfo
    {
        public enum ParamType
        {
            None,
            String,
            Float,
            Int,
            Bool,
            Object,
        }

        public float time;
        public string methodName;
        public ParamType paramType;
        public string stringParam;
        public float floatParam;
        public int intParam;
        public bool boolParam;
        public UnityEngine.Object objectParam;
        public SendMessageOptions msgOptions = SendMessageOptions.DontRequireReceiver;

        /// <summary>The value the message carries, by <see cref="paramType"/>.</summary>
        public object Param
        {
            get
            {
                switch (paramType)
                {
                    case ParamType.String: return stringParam;
                    case ParamType.Float: return floatParam;
                    case ParamType.Int: return intParam;
                    case ParamType.Bool: return boolParam;
                    case ParamType.Object: return objectParam;
                    default: return null;
                }
            }
        }
    }

    public WrapMode wrapMode = WrapMode.Once;
    public StopAction stopAction = StopAction.DoNothing;
    public float speed = 1f;
    public float sampleRate = 60f;
    public float length;
    public List<FrameInfo> frameInfos = new List<FrameInfo>();
    public List<EventInfo> eventInfos = new List<EventInfo>();
}

/// <summary>The playing state of one clip on an exSpriteAnimation.</summary>
public class exSpriteAnimState
{
    public readonly exSpriteAnimClip clip;
    public readonly string name;
    public WrapMode wrapMode;
    public float length;
    public float speed;
    public float time;
    public int frame = -1;

    public exSpriteAnimState(exSpriteAnimClip clip)
    {
        this.clip = clip;
        name = clip.name;
        wrapMode = clip.wrapMode;
        length = clip.length;
        speed = clip.speed;
    }
}

/// <summary>
/// Plays sprite clips on the exSprite of its object: advances on Update, shows the frame for the
/// time, and sends each clip event to the object when its time passes.
/// </summary>
public class exSpriteAnimation : MonoBehaviour
{
    public exSpriteAnimClip defaultAnimation;
    public List<exSpriteAnimClip> animations = new List<exSpriteAnimClip>();
    public bool playAutomatically = true;

    private exSpriteAnimState m_state;
    private bool m_playing;
    private int m_nextEvent;

    private void Awake()
    {
        if (playAutomatically && defaultAnimation != null && m_state == null)
        {
            Play(defaultAnimation);
        }
    }

    public void AddAnimation(exSpriteAnimClip clip)
    {
        if (clip != null && !animations.Contains(clip))
        {
            animations.Add(clip);
        }
    }

    /// <summary>The clip of that name among <see cref="animations"/> (or the default), null if none.</summary>
    public exSpriteAnimClip GetAnimation(string name)
    {
        foreach (exSpriteAnimClip c in animations)
        {
            if (c != null && c.name == name)
            {
                return c;
            }
        }
        return defaultAnimation != null && defaultAnimation.name == name ? defaultAnimation : null;
    }

    public exSpriteAnimState GetCurrentAnimation()
    {
        return m_playing ? m_state : null;
    }

    /// <summary>Plays a clip from its start; a clip never added is played all the same.</summary>
    public void Play(exSpriteAnimClip clip)
    {
        if (clip == null)
        {
            return;
        }
        m_state = new exSpriteAnimState(clip);
        m_playing = true;
        m_nextEvent = 0;
        ShowFrame();
    }

    public void Play(string name)
    {
        Play(GetAnimation(name));
    }

    /// <summary>Plays the named clip from <paramref name="time"/> seconds in; events before that time are skipped.</summary>
    public void Play(string name, float time)
    {
        Play(GetAnimation(name));
        if (m_state == null || time <= 0f)
        {
            return;
        }
        m_state.time = time;
        List<exSpriteAnimClip.EventInfo> events = m_state.clip.eventInfos;
        while (events != null && m_nextEvent < events.Count && (events[m_nextEvent] == null || events[m_nextEvent].time < time))
        {
            m_nextEvent++;
        }
        ShowFrame();
    }

    public void Stop()
    {
        m_playing = false;
    }

    public bool IsPlaying()
    {
        return m_playing;
    }

    /// <summary>True while the named clip plays; an empty name asks whether anything plays.</summary>
    public bool IsPlaying(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return m_playing;
        }
        return m_playing && m_state != null && m_state.name == name;
    }

    private void Update()
    {
        if (!m_playing || m_state == null)
        {
            return;
        }
        Step(Time.deltaTime * m_state.speed);
    }

    private void Step(float dt)
    {
        exSpriteAnimState s = m_state;
        s.time += dt;
        // Events at time 0 fire on the first step, as do those the time just passed.
        FireEvents(s, s.time);
        if (s != m_state || !m_playing)
        {
            return;     // an event started another clip or stopped this one
        }
        if (s.time >= s.length)
        {
            if (s.wrapMode == WrapMode.Loop || s.wrapMode == WrapMode.PingPong)
            {
                // Loops carry the remainder over and replay the events of the new lap.
                s.time = s.length > 0f ? ex2D.exTime.Wrap(s.time, s.length) : 0f;
                m_nextEvent = 0;
                FireEvents(s, s.time);
            }
            else if (s.wrapMode == WrapMode.ClampForever)
            {
                s.time = s.length;
            }
            else
            {
                s.time = s.length;
                ShowFrame();
                m_playing = false;
                End(s.clip);
                return;
            }
        }
        ShowFrame();
    }

    private void FireEvents(exSpriteAnimState s, float upTo)
    {
        List<exSpriteAnimClip.EventInfo> events = s.clip.eventInfos;
        while (events != null && m_nextEvent < events.Count && events[m_nextEvent] != null
               && events[m_nextEvent].time <= upTo)
        {
            exSpriteAnimClip.EventInfo e = events[m_nextEvent++];
            if (!string.IsNullOrEmpty(e.methodName))
            {
                gameObject.SendMessage(e.methodName, e.Param, e.msgOptions);
            }
            if (s != m_state || !m_playing)
            {
                return;
            }
        }
        while (events != null && m_nextEvent < events.Count && events[m_nextEvent] == null)
        {
            m_nextEvent++;
        }
    }

    private void End(exSpriteAnimClip clip)
    {
        switch (clip.stopAction)
        {
            case exSpriteAnimClip.StopAction.DefaultAnim:
                if (defaultAnimation != null && defaultAnimation != clip)
                {
                    Play(defaultAnimation);
                }
                break;
            case exSpriteAnimClip.StopAction.Hide:
                exSprite sprite = GetComponent<exSprite>();
                if (sprite != null)
                {
                    sprite.enabled = false;
                }
                break;
            case exSpriteAnimClip.StopAction.Destroy:
                Destroy(gameObject);
                break;
        }
    }

    private void ShowFrame()
    {
        exSpriteAnimState s = m_state;
        int frame = ex2D.exTime.FrameAt(s.clip, s.time);
        if (frame < 0 || frame == s.frame)
        {
            return;
        }
        s.frame = frame;
        exSprite sprite = GetComponent<exSprite>();
        exSpriteAnimClip.FrameInfo fi = s.clip.frameInfos[frame];
        if (sprite != null && fi != null)
        {
            sprite.SetSprite(fi.atlas, fi.index, false);
        }
    }
}

namespace ex2D
{
    /// <summary>Clip time arithmetic shared by the ex2D players.</summary>
    public static class exTime
    {
        /// <summary>Time folded into [0, length).</summary>
        public static float Wrap(float time, float length)
        {
            return time - (float)Math.Floor(time / length) * length;
        }

        /// <summary>The index of the frame shown at <paramref name="time"/>, or -1 for a clip without frames.</summary>
        public static int FrameAt(exSpriteAnimClip clip, float time)
        {
            if (clip == null || clip.frameInfos == null || clip.frameInfos.Count == 0)
            {
                return -1;
            }
            float t = 0f;
            for (int i = 0; i < clip.frameInfos.Count; i++)
            {
                exSpriteAnimClip.FrameInfo f = clip.frameInfos[i];
                t += f != null ? f.length : 0f;
                if (time < t)
                {
                    return i;
                }
            }
            return clip.frameInfos.Count - 1;
        }
    }
}

namespace exTween
{
    /// <summary>ex2D's tween namespace: the plugins import it, and call nothing in it.</summary>
    internal static class exTweenNamespace
    {
    }
}
