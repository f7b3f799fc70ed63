using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// A boss plugin's embedded files: PNG strips, clip tables and sounds. Resources are named
    /// after their files ("Drowned.DrownedIdle.png"); a name matches exactly, else as the
    /// case-insensitive ending of a longer resource name.
    /// </summary>
    public sealed class BossAssets
    {
        private readonly Assembly m_assembly;
        private readonly string[] m_names;

        public BossAssets(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            m_assembly = assembly;
            m_names = assembly.GetManifestResourceNames();
        }

        public bool Has(string name)
        {
            return Find(name) != null;
        }

        /// <summary>A PNG as a point-filtered, clamped texture that survives unused-asset unloads.</summary>
        public Texture2D Png(string name)
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG.
            var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            if (!t.LoadImage(Bytes(name)))
                throw new FormatException("could not decode the embedded PNG " + name);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = name;
            // Nothing in a scene references these runtime textures, so they are kept explicitly.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>A UTF-8 text file.</summary>
        public string Text(string name)
        {
            return Encoding.UTF8.GetString(Bytes(name));
        }

        internal byte[] Bytes(string name)
        {
            string full = Find(name);
            if (full == null)
                throw new FileNotFoundException("embedded resource " + name + " is not in " + m_assembly.GetName().Name);
            using (Stream s = m_assembly.GetManifestResourceStream(full))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private string Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_names.Contains(name)) return name;
            // With two resources ending the same way, the first one wins.
            return m_names.FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
