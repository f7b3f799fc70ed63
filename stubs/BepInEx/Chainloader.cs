// Stand-in for the BepInEx loader: the table of loaded plugins that plugins look each other up in.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plugins by GUID; the host fills it as it loads them.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
