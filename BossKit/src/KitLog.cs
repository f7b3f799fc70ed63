using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Logging through a BepInEx log source, falling back to Unity's log when there is none.
    /// </summary>
    public sealed class KitLog
    {
        private readonly ManualLogSource m_source;
        /// <summary>
        /// Keys are shared between both WarnOnce overloads, so a key used by one silences the
        /// other.
        /// </summary>
        private readonly HashSet<string> m_warned = new HashSet<string>();

        public KitLog(ManualLogSource source) { m_source = source; }

        public void Info(string msg)
        {
            if (m_source != null) m_source.LogInfo(msg);
            else Debug.Log(msg);
        }

        public void Warn(string msg)
        {
            if (m_source != null) m_source.LogWarning(msg);
            else Debug.LogWarning(msg);
        }

        public void Error(string msg)
        {
            if (m_source != null) m_source.LogError(msg);
            else Debug.LogError(msg);
        }

        /// <summary>Reported once per key, so a fault in a hot path does not flood the log.</summary>
        public void WarnOnce(string key, Exception e)
        {
            // The exception overload logs at error level even though it is named WarnOnce.
            if (m_warned.Add(key)) Error("[" + key + "] " + e);
        }
        public void WarnOnce(string key, string msg)
        {
            if (m_warned.Add(key)) Warn("[" + key + "] " + msg);
        }
    }
}
