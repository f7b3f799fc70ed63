using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BossKit
{
    /// <summary>
    /// Construction helpers for a custom boss's bespoke arena/effector objects: a parenting
    /// recipe, and waiting for prefabs to be loaded.
    /// </summary>
    public static class KitTemplates
    {
        /// <summary>
        /// Instantiate <paramref name="src"/> as a child of <paramref name="holder"/>
        /// under <paramref name="newName"/>. The source's active state is preserved, so the
        /// clone stays active only if the source was.
        /// </summary>
        /// <remarks>
        /// The clone is made from an inactive source, reparented while inactive and activated last.
        /// </remarks>
        public static GameObject CloneObject(GameObject src, string newName, Transform holder)
        {
            if (src == null) throw new ArgumentNullException("src");
            if (holder == null) throw new ArgumentNullException("holder",
                "CloneObject(" + newName + ") needs the boss's template holder");
            // The source's own active flag is read, not its hierarchy state, and restored exactly.
            bool wasActive = src.activeSelf;
            src.SetActive(false);                 // clone an inactive source: nothing runs mid-clone
            GameObject clone;
            // Restoring in finally means a throwing Instantiate still leaves the source as it was.
            try { clone = GameObject.Instantiate(src); }
            finally { src.SetActive(wasActive); } // never leave the SOURCE deactivated
            clone.name = newName;
            // The false argument keeps the clone's local transform values rather than its world
            // position.
            clone.transform.SetParent(holder, false);   // reparent while inactive
            // Activating last means any OnEnable or Awake runs after the name and parent are in
            // place.
            clone.SetActive(wasActive);           // and LAST
            return clone;
        }

        /// <summary>
        /// Instantiate a prefab loaded with <see cref="Util.Prefab"/> as a pristine template.
        /// </summary>
        public static GameObject Clone(string prefabName, string newName, Transform holder)
        {
            GameObject src = Util.Prefab(prefabName);
            // A missing prefab is an error here, while WaitForPrefabs is the way to wait for one.
            if (src == null) throw new InvalidOperationException("prefab " + prefabName + " is not loaded");
            return CloneObject(src, newName, holder);
        }

        /// <summary>
        /// Wait, polling once a second, until every named prefab is loaded. After
        /// <paramref name="timeout"/> seconds the first missing name is reported to
        /// <paramref name="onMissing"/>.
        /// </summary>
        public static IEnumerator WaitForPrefabs(string[] names, float timeout, Action<string> onMissing)
        {
            float waited = 0f;
            for (;;)
            {
                // Null or empty names are skipped, and a null array counts as nothing missing.
                string missing = names == null ? null
                    : names.FirstOrDefault(n => !string.IsNullOrEmpty(n) && Util.Prefab(n) == null);
                if (missing == null) yield break;
                // The check happens before each wait, so with a timeout of 3 the polls run at 0,
                // 1, 2, 3 and 4 seconds and the report comes at 4.
                if (waited > timeout) { if (onMissing != null) onMissing(missing); yield break; }
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }
        }

        /// <summary>
        /// Create the boss-prefab holder inside a <see cref="BossInfo"/>'s Build, and
        /// hand the context the arena template and the boss's local position.
        /// </summary>
        /// <remarks>
        /// The two context fields are set before AddComponent.
        /// </remarks>
        public static T CreateBossTemplate<T>(BossContext ctx, Room arenaTemplate,
                                              Vector2 bossPositionLocal) where T : KitBoss
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            if (arenaTemplate == null) throw new ArgumentNullException("arenaTemplate");
            if (ctx.Holder == null) throw new InvalidOperationException(
                "CreateBossTemplate is only valid inside the boss's Build");
            // AddComponent runs the component's Awake at once, so these fields must already be set
            // when that happens.
            ctx.ArenaTemplate = arenaTemplate;
            ctx.BossPositionLocal = bossPositionLocal;
            // The holder is created active, so the component is live as soon as it is added.
            var holder = new GameObject(ctx.Info.TemplateName);
            holder.transform.SetParent(ctx.Holder, false);
            return holder.AddComponent<T>();
        }
    }
}
