/*
 * Reads two private static registries in BossKit by reflection: the hit filters of KitHealth,
 * keyed by instance id, and the human-only id set of KitStations. It looks them up once, lazily,
 * and warns once if either cannot be read. Forget then removes the entries the boss recorded.
 */
using System.Collections.Generic;
using System.Reflection;
using BossKit;

namespace DragonBoss
{
    internal static class IgnisKitIds
    {
        private static bool s_resolved;

        private static IDictionary<int, HitFilter> s_filters;

        private static ICollection<int> s_humanOnly;

        private static void Resolve()
        {
            if (s_resolved)
            {
                return;
            }

            // The flag is set before the lookup, so a failed lookup is never retried and both
            // fields simply stay null.
            s_resolved = true;
            try
            {
                FieldInfo f = typeof(KitHealth).GetField(
                    "s_filters", BindingFlags.Static | BindingFlags.NonPublic);
                // The "as" cast yields null if the field holds another type, which leads to the
                // warning below.
                s_filters = f != null ? f.GetValue(null) as IDictionary<int, HitFilter> : null;
                FieldInfo h = typeof(KitStations).GetField(
                    "s_humanOnly", BindingFlags.Static | BindingFlags.NonPublic);
                s_humanOnly = h != null ? h.GetValue(null) as ICollection<int> : null;
            }
            catch (System.Exception e)
            {
                if (Plugin.Ctx != null)
                {
                    Plugin.Ctx.Log.WarnOnce("ignis kit registries", e);
                }
            }

            // Also covers the case where the fields exist but hold unexpected types.
            if (s_filters == null || s_humanOnly == null)
            {
                if (Plugin.Ctx != null)
                {
                    Plugin.Ctx.Log.WarnOnce("ignis kit registries",
                        "the kit's filter or human-only registry is not "
                        + "readable by id; after a quit mid-fight its entries "
                        + "stay until the game closes");
                }
            }
        }

        public static void Forget(List<KeyValuePair<int, HitFilter>> filters,
            List<int> marks)
        {
            Resolve();
            if (s_filters != null && filters != null)
            {
                foreach (KeyValuePair<int, HitFilter> pair in filters)
                {
                    HitFilter cur;
                    // An entry is removed only while its registered filter still equals the
                    // recorded delegate, so a filter set later for the same id is kept.
                    if (s_filters.TryGetValue(pair.Key, out cur) && cur != null
                        && cur.Equals(pair.Value))
                    {
                        s_filters.Remove(pair.Key);
                    }
                }
            }

            if (s_humanOnly != null && marks != null)
            {
                foreach (int id in marks)
                {
                    // Removing an id that is not present does nothing.
                    s_humanOnly.Remove(id);
                }
            }
        }
    }
}
