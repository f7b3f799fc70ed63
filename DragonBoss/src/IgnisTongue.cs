/*
 * Moves one streak outward from an origin in the hoard's local space, advancing its tip in each
 * LateUpdate and sweeping the stretch crossed since the last frame for cover. If
 * IgnisHoard.FirstCover reports a hit, the streak stops at the hit point, plays a spatter and a
 * sound, reports the stop through FireStop and IgnisNotes.CountStop, and is killed. Otherwise it
 * moves to the new tip and is killed once it reaches its maximum distance. Init must run before it
 * moves, and the static Live list holds streaks from Init until Kill or destruction so that
 * KillAll can end them together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonBoss
{
    internal sealed class IgnisTongue : MonoBehaviour
    {
        private IgnisHoard m_hoard;
        private Vector2 m_origin;
        private Vector2 m_dir;
        private float m_start;
        private float m_max;
        private float m_dist;
        private float m_age;
        private int m_key;
        private bool m_init;
        /// <summary>
        /// m_dirSet makes the direction reach ParticleMotion once, on the first update after Init,
        /// rather than every frame.
        /// </summary>
        private bool m_dirSet;
        internal static readonly List<IgnisTongue> Live = new List<IgnisTongue>();
        public void Init(IgnisHoard hoard, Vector2 originLocal, Vector2 dir, float start, float max, int key)
        {
            this.m_hoard = hoard;
            this.m_origin = originLocal;
            this.m_dir = dir.normalized;
            this.m_start = start;
            this.m_dist = start;
            this.m_max = max;
            this.m_key = key;
            this.m_age = 0f;
            this.m_init = true;
            this.m_dirSet = false;
            // Init resets age and distance, so a despawned instance can be started again, and the
            // Contains check keeps a repeated Init from listing it twice.
            if (!IgnisTongue.Live.Contains(this))
            {
                IgnisTongue.Live.Add(this);
            }
        }

        private void LateUpdate()
        {
            // Returning while paused also stops m_age from growing, so the streak resumes from the
            // same distance.
            if (!this.m_init || this.m_hoard == null || SystemTime.Paused)
            {
                return;
            }
            try
            {
                if (!this.m_dirSet)
                {
                    this.m_dirSet = true;
                    ParticleMotion motion = base.GetComponent<ParticleMotion>();
                    if (motion != null)
                    {
                        motion.SetDirection(this.m_dir);
                    }
                }
                // Sweeping from the previous tip, rather than testing only the new one, stops a
                // tip that moves 3 units per frame at 60 frames per second from skipping over thin
                // cover.
                float lastDist = this.m_dist;
                this.m_age += Time.deltaTime;
                // Distance grows from the start at Tuning.TongueSpeed, 180 units per second,
                // and is capped at max. With start 4 and max 160, it reaches
                // the cap after about 0.87 s.
                this.m_dist = Mathf.Min(this.m_max, this.m_start + Tuning.TongueSpeed * this.m_age);
                Vector2 lastTip = this.m_origin + this.m_dir * lastDist;
                Vector2 tip = this.m_origin + this.m_dir * this.m_dist;
                float frac;
                Cover cover = this.m_hoard.FirstCover(lastTip, tip, out frac);
                if (cover != null)
                {
                    // frac is read as the fraction along the swept segment and floored at 0. With
                    // tips at distances 40 and 43 and frac 0.5, the streak stops at 41.5.
                    Vector2 local = lastTip + (tip - lastTip) * Mathf.Max(0f, frac);
                    this.Place(local);
                    IgnisFx.OneShot(this.m_hoard.Room.transform, "IgnisGoldSpatter", this.m_hoard.World(local), 0f, exPlane.Anchor.BotCenter, null);
                    IgnisCues.Play("IgnisFlameOnGold", base.transform);
                    this.m_hoard.FireStop(cover, this.m_key);
                    IgnisNotes.CountStop(cover);
                    this.Kill();
                    return;
                }
                this.Place(tip);
                // The tip is placed first, so the streak shows at its cap on the frame it is
                // killed.
                if (this.m_dist >= this.m_max - 0.001f)
                {
                    this.Kill();
                }
            }
            catch (Exception exc)
            {
                if (!(Plugin.Ctx == null))
                {
                    Plugin.Ctx.Log.WarnOnce("tongue", exc);
                }
                // Killing the streak on any exception keeps a failing streak from throwing again
                // on every later frame.
                this.Kill();
            }
        }

        /// <summary>
        /// Reports whether cover lies between the streak's origin and a point one unit above the
        /// given feet, using the FirstCover overload that takes an extra true argument. Without a
        /// hoard it returns false.
        /// </summary>
        public bool Shadowed(Vector2 feet)
        {
            if (this.m_hoard == null)
            {
                return false;
            }
            float t;
            return this.m_hoard.FirstCover(this.m_origin, feet + new Vector2(0f, 1f), true, out t) != null;
        }

        private void Place(Vector2 local)
        {
            Vector3 vector = this.m_hoard.World(local);
            // Only x and y follow the hoard position; z keeps its current value.
            base.transform.position = new Vector3(vector.x, vector.y, base.transform.position.z);
        }

        public void Kill()
        {
            this.m_init = false;
            IgnisTongue.Live.Remove(this);
            // m_init is cleared before this check, so LateUpdate stops even when the object is not
            // active and is not despawned.
            if (base.gameObject != null && base.gameObject.activeInHierarchy)
            {
                ExtentionsMethodsPool.Despawn(base.gameObject);
            }
        }

        private void OnDestroy()
        {
            // Removing the streak here drops a destroyed streak that never reached Kill from Live.
            IgnisTongue.Live.Remove(this);
        }

        public static void KillAll()
        {
            // A copy is needed because Kill removes entries from Live, and changing a List during
            // foreach throws. The final Clear drops any entries that were null.
            foreach (IgnisTongue ignisTongue in IgnisTongue.Live.ToArray())
            {
                if (ignisTongue != null)
                {
                    ignisTongue.Kill();
                }
            }
            IgnisTongue.Live.Clear();
        }
    }
}
