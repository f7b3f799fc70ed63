/*
 * Writes a text report of selected prefabs, and of notes gathered during the build, into the
 * plugin folder. Note collects lines in a shared buffer and echoes them to the log. Dump runs at
 * most once, walks each named prefab's hierarchy through Walk, and writes the file together with
 * the notes so far. Flush appends the buffer again under its own heading. Failures in Dump and
 * Flush are caught, so writing the report does not interrupt loading.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using BossKit;

namespace DragonBoss
{
    // Dumps the prefab hierarchies the boss uses (components, colliders, sprite clips
    // with their events, sprite materials) to <plugin folder>/ignis_probe.txt.
    internal static class Probe
    {
        /// <summary>
        /// Set before the try, so a failed dump is not retried.
        /// </summary>
        static bool s_done;
        static readonly StringBuilder s_notes = new StringBuilder();

        // A note from the build: written with the dump and flushed onto the end of the file.
        public static void Note(string line)
        {
            s_notes.AppendLine(line);
            // Before registration finishes Ctx is null, and the line is only buffered.
            var c = Plugin.Ctx;
            if (c != null) c.Log.Info("probe: " + line);
        }

        public static void Dump(BossContext ctx)
        {
            if (s_done) return;
            s_done = true;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Ignis probe " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Includes prefabs beyond those the plugin registers as required; a missing one is
                // listed as not loaded.
                string[] which = {
                    "EnemySmallDragon", "EnemyFodderDemonMouth", "TrapFlameColumn",
                    "TrapProjectileSingleCentral", "FlameThrowerProjectile", "DFX_Lava",
                    "DFXTrapProjectile1", "DamageDragonBite", "MinotaurSwipe",
                    "BloodSplashGenericRandom" };
                foreach (string name in which)
                {
                    GameObject p = Util.Prefab(name);
                    sb.AppendLine("== " + name + (p == null ? " (not loaded)" : ""));
                    if (p != null) Walk(p.transform, sb, "  ");
                }
                sb.AppendLine("== notes");
                sb.Append(s_notes);
                // Replaces any earlier report in the plugin folder.
                File.WriteAllText(Path.Combine(ctx.Folder, "ignis_probe.txt"), sb.ToString());
            }
            catch (Exception e)
            {
                ctx.Log.WarnOnce("ignis probe", "the probe log failed (harmless): " + e.Message);
            }
        }

        // Appends the notes gathered so far onto the end of the file Dump wrote.
        public static void Flush(BossContext ctx)
        {
            try
            {
                // The buffer is never cleared, so each Flush appends every note gathered so far,
                // including those Dump already wrote.
                if (s_notes.Length > 0)
                    File.AppendAllText(Path.Combine(ctx.Folder, "ignis_probe.txt"),
                        "== build notes" + Environment.NewLine + s_notes);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Depth-first over the hierarchy, with the indent growing two spaces per level. Each
        /// object gets one line with its layer, active flag, local position, scale and component
        /// types, followed by lines for its colliders, sprite clips and sprite.
        /// </summary>
        static void Walk(Transform t, StringBuilder sb, string ind)
        {
            var go = t.gameObject;
            var comps = new System.Collections.Generic.List<string>();
            foreach (var c in go.GetComponents<Component>())
                comps.Add(c == null ? "null" : c.GetType().Name);
            sb.AppendLine(ind + go.name + " [L" + go.layer + (go.activeSelf ? "" : " INACTIVE") + "]"
                + " lp=" + t.localPosition + " ls=" + t.localScale + " : " + string.Join(", ", comps.ToArray()));
            foreach (var col in go.GetComponents<Collider>())
            {
                string d = col.GetType().Name + " trigger=" + col.isTrigger;
                // Only box, sphere and capsule colliders get shape details; other colliders show
                // only their type and trigger flag.
                var bx = col as BoxCollider;
                if (bx != null) d += " center=" + bx.center + " size=" + bx.size;
                var sp = col as SphereCollider;
                if (sp != null) d += " center=" + sp.center + " r=" + sp.radius;
                var cap = col as CapsuleCollider;
                if (cap != null) d += " center=" + cap.center + " r=" + cap.radius + " h=" + cap.height + " dir=" + cap.direction;
                sb.AppendLine(ind + "  collider " + d);
            }
            var anim = go.GetComponent<exSpriteAnimation>();
            if (anim != null && anim.animations != null)
            {
                foreach (var clip in anim.animations)
                {
                    if (clip == null) continue;
                    var ev = new System.Collections.Generic.List<string>();
                    if (clip.eventInfos != null)
                        foreach (var e in clip.eventInfos)
                            if (e != null) ev.Add(e.methodName + "@" + e.time.ToString("0.00"));
                    sb.AppendLine(ind + "  clip " + clip.name + " " + clip.length.ToString("0.00") + "s "
                        + clip.wrapMode + (ev.Count > 0 ? " events: " + string.Join(" ", ev.ToArray()) : ""));
                }
            }
            var sprite = go.GetComponent<exSprite>();
            if (sprite != null)
                sb.AppendLine(ind + "  sprite anchor=" + sprite.anchor + " offset=" + sprite.offset
                    + (sprite.atlas != null && sprite.atlas.material != null ? " mat=" + sprite.atlas.material.shader.name : ""));
            // Recurses into direct children.
            foreach (Transform c in t) Walk(c, sb, ind + "  ");
        }
    }
}
