/*
 * Waits eight seconds of game time, then builds a plain-text report in one StringBuilder and
 * writes it to the given path. Prefab looks up top-level objects by exact name, and Dump passes
 * each result to DumpObject or DumpRoom, which walk the hierarchy. ColliderText, Rel, V and V2 are
 * the formatting helpers they share. Any exception thrown while dumping is appended to the report,
 * so the file is still written with whatever was gathered before the failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace LabyrinthBoss
{
    // One-shot diagnostic. Waits, then writes what the boss fight is built
    // from to the given path:
    //
    //   - which physics layers collide;
    //   - the Minotaur, Hydra head and Hero prefabs;
    //   - the boss rooms;
    //   - the trap and prop prefabs;
    //   - the Minotaur's animation clips and attack damage effects;
    //   - the game's boss list.
    internal static class Probe
    {
        /// <summary>
        /// Adding NonPublic lets GetField reach private instance fields such as
        /// m_attackDamageEffects and m_object.
        /// </summary>
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic |
                               BindingFlags.Instance;

        public static IEnumerator Run(string path)
        {
            // WaitForSeconds counts scaled time, so the wait stretches while the game's time scale
            // is below one.
            yield return new WaitForSeconds(8f);
            var sb = new StringBuilder();

            try
            {
                // Dump writes straight into sb, so an exception partway through keeps the earlier
                // sections and adds the failure after them.
                Dump(sb);
            }
            catch (Exception e)
            {
                sb.AppendLine("PROBE FAILED: " + e);
            }

            // The write sits outside the try, so a failing write escapes the coroutine and the log
            // line after it is skipped.
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Probe written to " + path);
        }

        static GameObject Prefab(string name)
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. Requiring a
            // null parent limits matches to root objects. If several share a name, the first one
            // found wins, and null is returned when none match.
            return Resources.FindObjectsOfTypeAll<GameObject>()
                .FirstOrDefault(g => g != null && g.name == name && g.transform.parent == null);
        }

        static void Dump(StringBuilder sb)
        {
            sb.AppendLine("== Physics layer collisions (true = collide)");
            foreach (var pair in new[]
            {
                new[]{15, 9}, new[]{15, 24}, new[]{16, 9}, new[]{16, 24},
                new[]{13, 9}, new[]{14, 9}, new[]{21, 9}, new[]{21, 20},
                new[]{16, 16}, new[]{16, 22}, new[]{13, 4}, new[]{19, 4}
            })
            {
                // The printed value is the negation of the ignore flag, so true means the two
                // layers collide. {0,2} right-aligns the number in two columns and {1,-16} pads
                // the layer name to sixteen.
                sb.AppendLine(string.Format("  {0,2} {1,-16} vs {2,2} {3,-16}: {4}",
                    pair[0], LayerMask.LayerToName(pair[0]),
                    pair[1], LayerMask.LayerToName(pair[1]),
                    !Physics.GetIgnoreLayerCollision(pair[0], pair[1])));
            }

            foreach (var n in new[]{"EnemyMinotaur", "EnemyHydraHeadA", "Hero"})
            {
                DumpObject(sb, Prefab(n), true);
            }

            // ---- Rooms: bounds, camera volumes and doors of the boss rooms.
            foreach (var n in new[]
                     {
                         "RoomBossHydra_Colosseum", "RoomBossHydraEntry",
                         "RoomBoss", "RoomBossBurriedStatue"
                     })
            {
                DumpRoom(sb, Prefab(n));
            }

            // ---- Boss, trap and prop prefabs.
            foreach (var n in new[]
                     {
                         "BossHydra", "DoorSealBossHydra", "TrapFlameColumn",
                         "TrapSpearLarge", "TrapSpikeBlock", "TrapFloorSpikes_AboveMedium",
                         "TrapBackWallSpout", "TrapCrossbowDownLeft", "TrapPlunger",
                         "TrapSideWallWideSpoutLeft", "TrapTwoWaySpoutHoriz",
                         "TrapFloorSawMedium", "ColumnCrypt", "ShadowStandard",
                         "GUIHealthBar"
                     })
            {
                DumpObject(sb, Prefab(n), false);
            }

            // Only the Minotaur gets the animation and damage-effect sections; if its prefab is
            // missing, these are skipped and the boss list still prints.
            var mm = Prefab("EnemyMinotaur");
            if (mm != null)
            {
                sb.AppendLine("== EnemyMinotaur animation events");
                foreach (exSpriteAnimClip c in mm.GetComponent<exSpriteAnimation>().animations)
                {
                    if (c == null) continue;
                    sb.AppendLine("  clip " + c.name + " len=" + c.length +
                                  " wrap=" + c.wrapMode + " stop=" + c.stopAction +
                                  " rate=" + c.sampleRate + " frames=" + c.frameInfos.Count +
                                  " speed=" + c.speed);
                    // Atlas, material and texture are read from the first frame only, so clips
                    // with frames drawn from several atlases report just that one.
                    if (c.frameInfos.Count > 0 && c.frameInfos[0].atlas != null)
                    {
                        var atlas = c.frameInfos[0].atlas;
                        sb.AppendLine("    atlas=" + atlas.name +
                                      " mat=" + (atlas.material
                                          ? atlas.material.name + " shader=" + atlas.material.shader.name
                                          : "-") +
                                      " tex=" + (atlas.texture
                                          ? atlas.texture.name + " " + atlas.texture.width + "x" +
                                            atlas.texture.height
                                          : "-"));
                    }
                    foreach (var e in c.eventInfos)
                    {
                        // Event times print with three decimals, and objectParam falls back to "-"
                        // when it is unset or destroyed.
                        sb.AppendLine(string.Format("    {0:0.000} {1}({2}) i={3} f={4} s={5} o={6} {7}",
                            e.time, e.methodName, e.paramType, e.intParam, e.floatParam,
                            e.stringParam, e.objectParam ? e.objectParam.name : "-",
                            e.msgOptions));
                    }
                }

                var mp = mm.GetComponent<Player>();
                // The as cast gives null when the field value is not an IList, and the loop
                // condition below then prints only the header.
                var effects = typeof(Player).GetField("m_attackDamageEffects",
                    F).GetValue(mp) as System.Collections.IList;
                sb.AppendLine("== EnemyMinotaur m_attackDamageEffects");
                for (int i = 0; effects != null && i < effects.Count; i++)
                {
                    object de = effects[i];
                    // Each element is reflected on its own runtime type, so the list elements need
                    // no shared compile-time type.
                    var obj = de.GetType().GetField("m_object",
                        F).GetValue(de) as GameObject;
                    sb.AppendLine("  [" + i + "] " + (obj ? obj.name : "null"));
                    // Each effect object is dumped without the deep flag, below its index line.
                    if (obj) DumpObject(sb, obj, false);
                }
            }

            sb.AppendLine("== Boss list");
            foreach (var b in Constants.Get.m_bosses)
            {
                // The conditional uses Unity's object truth test, so destroyed entries print as
                // null too.
                sb.AppendLine("  " + (b ? b.name + " (" + b.GetType().Name + ")" : "null"));
            }
        }

        static void DumpObject(StringBuilder sb, GameObject go, bool deep)
        {
            if (go == null)
            {
                sb.AppendLine("== (missing prefab)");
                return;
            }

            sb.AppendLine("== " + go.name + " layer=" + go.layer + "(" +
                          LayerMask.LayerToName(go.layer) + ") active=" + go.activeSelf +
                          " pos=" + go.transform.localPosition + " scale=" + go.transform.localScale);

            // Passing true includes inactive children, and the root's own Transform comes back in
            // the array along with its descendants.
            var all = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var tr = all[i];
                // The root prints as "." and every other node as its path below the root, built by
                // Rel.
                string rel = tr == go.transform ? "." : Rel(go.transform, tr);

                // Null entries are dropped before GetType is called on them. Transform is left out
                // because every node has one.
                var comps = tr.GetComponents<Component>()
                    .Where(c => c != null && !(c is Transform))
                    .Select(c => c.GetType().Name)
                    .ToArray();

                sb.AppendLine("  " + rel + " [L" + tr.gameObject.layer + " " +
                              LayerMask.LayerToName(tr.gameObject.layer) +
                              (tr.gameObject.activeSelf ? "" : " INACTIVE") +
                              "] lp=" + V(tr.localPosition) + " ls=" + V(tr.localScale) +
                              " : " + string.Join(", ", comps));

                foreach (var c in tr.GetComponents<Collider>())
                {
                    sb.AppendLine("      collider " + ColliderText(c));
                }

                var sp = tr.GetComponent<exSprite>();
                if (sp != null)
                {
                    sb.AppendLine("      exSprite anchor=" + sp.anchor + " offset=" + sp.offset +
                                  " size=" + sp.width + "x" + sp.height +
                                  " scale=" + sp.scale + " atlas=" +
                                  (sp.atlas ? sp.atlas.name : "-") + " idx=" + sp.index +
                                  " mat=" + (sp.atlas && sp.atlas.material
                                      ? sp.atlas.material.name + "/" + sp.atlas.material.shader.name
                                      : "-"));
                }

                var rb = tr.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    sb.AppendLine("      rigidbody kinematic=" + rb.isKinematic +
                                  " mass=" + rb.mass + " constraints=" + rb.constraints +
                                  " interp=" + rb.interpolation + " cd=" + rb.collisionDetectionMode);
                }

                var dh = tr.GetComponent<DepthHandler>();
                if (dh != null)
                {
                    sb.AppendLine("      depthHandler heightOffset=" + dh.m_heightOffset);
                }

                if (!deep && tr != go.transform)
                {
                    int depth = rel.Count(ch => ch == '/');
                    if (depth > 0) continue;
                }
            }
        }

        static void DumpRoom(StringBuilder sb, GameObject go)
        {
            if (go == null)
            {
                sb.AppendLine("== (missing room)");
                return;
            }

            var room = go.GetComponent<Room>();
            sb.AppendLine("== ROOM " + go.name);

            // Find without a slash looks only at direct children of the room root.
            var rb = go.transform.Find("RoomBounds");
            if (rb != null)
            {
                var col = rb.GetComponent<CollisionShape2D>();
                if (col != null)
                {
                    sb.AppendLine("  RoomBounds lp=" + V(rb.localPosition) +
                                  " points(" + col.m_points.Count + ")=" +
                                  string.Join(" ", col.m_points.Select(V2).ToArray()));
                }
            }

            if (room != null)
            {
                foreach (var nm in new[] {"m_cameraBounds", "m_nonSquareBounds", "m_bossRoom",
                                          "m_wallContainer", "m_topWallContainer"})
                {
                    var f = typeof(Room).GetField(nm,
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    // A field that does not exist prints as "?". A Unity object prints its name,
                    // or "null" if it is destroyed or unassigned. A plain null value adds nothing
                    // after "= ".
                    var o = f != null ? f.GetValue(room) : "?";
                    sb.AppendLine("  " + nm + " = " + (o is UnityEngine.Object u
                        ? (u ? u.name : "null") : (o == null ? null : o.ToString())));
                }

                // Door positions are Vector2 and go through V2.
                foreach (DoorData d in room.m_doors)
                {
                    sb.AppendLine("  door pos=" + V2(d.m_position) + " dir=" + d.m_direction);
                }
            }

            // The full hierarchy, not just the bounds block above.
            DumpObject(sb, go, true);
        }

        static string ColliderText(Collider c)
        {
            string t = c.GetType().Name + " trigger=" + c.isTrigger + " enabled=" + c.enabled;
            // Only the first matching collider type adds shape details; other collider types get
            // just type, trigger and enabled.
            if (c is BoxCollider b) t += " center=" + V(b.center) + " size=" + V(b.size);
            else if (c is SphereCollider s) t += " center=" + V(s.center) + " r=" + s.radius;
            else if (c is CapsuleCollider k) t += " center=" + V(k.center) + " r=" + k.radius +
                                                " h=" + k.height + " dir=" + k.direction;
            else if (c is MeshCollider m) t += " mesh=" + (m.sharedMesh ? m.sharedMesh.name +
                                                " b=" + m.sharedMesh.bounds : "-") +
                                              " convex=" + m.convex;
            // sharedMaterial is the physic material, printed only when one is assigned.
            if (c.sharedMaterial != null) t += " pm=" + c.sharedMaterial.name;
            return t;
        }

        static string Rel(Transform root, Transform t)
        {
            string s = t.name;
            // Walks up parents and prepends each name, stopping below root. For root A with child
            // B and grandchild C, C gives "B/C". A transform outside root climbs to its scene
            // root.
            while (t.parent != null && t.parent != root)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        /// <summary>
        /// "0.##" keeps at most two decimals and drops trailing zeros, so 1.456 prints as 1.46 and
        /// 3.0 as 3. The current culture picks the decimal separator.
        /// </summary>
        static string V(Vector3 v) { return "(" + v.x.ToString("0.##") + "," + v.y.ToString("0.##") + "," + v.z.ToString("0.##") + ")"; }
        static string V2(Vector2 v) { return "(" + v.x.ToString("0.##") + "," + v.y.ToString("0.##") + ")"; }
    }
}
