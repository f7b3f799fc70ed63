// Stand-in for the Unity engine: AudioClip (samples in memory) and AudioSource (plays silently on game time).
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] int m_Samples;
        [SerializeField] int m_Channels = 1;
        [SerializeField] int m_Frequency = 44100;
        [SerializeField] float[] m_Data = new float[0];

        AudioClip()
        {
        }

        /// <summary>A clip of lengthSamples frames per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream argument is ignored, and every clip keeps all its samples in memory,
            // whereas Unity makes a streamed clip when it is true.
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            }
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public int samples { get { return m_Samples; } }
        public int channels { get { return m_Channels; } }
        public int frequency { get { return m_Frequency; } }

        public float length
        {
            get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; }
        }

        /// <summary>Interleaved samples from a frame offset.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int at = offsetSamples * m_Channels;
            int n = Math.Max(0, Math.Min(data.Length, m_Data.Length - at));
            Array.Copy(data, 0, m_Data, at, n);
            return true;
        }
    }

    /// <summary>Plays nothing aloud; isPlaying holds for the clip's length (over pitch) unless looping.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public int priority = 128;
        [NonSerialized] bool m_playing;
        [NonSerialized] double m_startedAt;
        [NonSerialized] float m_pausedAt = -1f;

        AudioSource()
        {
        }

        public bool isPlaying
        {
            get
            {
                if (!m_playing || clip == null || m_pausedAt >= 0f) return false;
                if (loop) return true;
                if (pitch == 0f) return true;
                return Engine.s_time - m_startedAt < clip.length / Math.Abs(pitch);
            }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (!m_playing || clip == null || clip.length <= 0f) return 0f;
                if (m_pausedAt >= 0f) return m_pausedAt;
                float t = (float)(Engine.s_time - m_startedAt) * Math.Abs(pitch);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set
            {
                m_startedAt = Engine.s_time - value / Math.Max(0.0001f, Math.Abs(pitch));
            }
        }

        public void Play()
        {
            m_playing = true;
            m_pausedAt = -1f;
            m_startedAt = Engine.s_time;
        }

        /// <summary>
        /// The delay argument is ignored and playback starts at once, unlike Unity, which holds the
        /// start back by that delay.
        /// </summary>
        public void Play(ulong delay)
        {
            Play();
        }

        public void Stop()
        {
            m_playing = false;
            m_pausedAt = -1f;
        }

        public void Pause()
        {
            if (m_playing && m_pausedAt < 0f) m_pausedAt = time;
        }
    }
}
