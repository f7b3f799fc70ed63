/*
 * Static helpers that create, animate, freeze, place and destroy exSprite decals inside the god's
 * arena. Positions are converted between room-local and world space through the god's World and
 * RoomLocal. Play and Frame switch a sprite between clip playback and one fixed frame of a sheet
 * key.
 */
using System;
using BepInEx;
using BossKit;
using UnityEngine;

namespace CthulhuBoss
{
    // Small art/clip helpers for the decals the boss places in the room.
    internal static class Decals
    {
        public static exSprite Make(DrownedGod god, ClipLibrary lib, string key, Vector2 roomLocal,
            exPlane.Anchor anchor, float z, Transform parent = null)
        {
            // With no parent given, the sprite goes under the arena transform. Its world position
            // comes from the room-local point.
            exSprite spr = KitArt.CreateSprite(parent ?? god.Arena.transform, lib.Sheet, key, 0,
                god.World(roomLocal), anchor, false, 0f);
            Transform tr = spr.transform;
            // Only z is replaced by the caller's value; x and y keep what CreateSprite set.
            tr.position = new Vector3(tr.position.x, tr.position.y, z);
            return spr;
        }

        public static exSpriteAnimation Play(exSprite spr, exSpriteAnimClip clip)
        {
            if (spr == null || clip == null) return null;
            exSpriteAnimation a = spr.GetComponent<exSpriteAnimation>();
            // The animation component is added the first time a sprite is played, with autoplay
            // off, so it runs only clips passed in here.
            if (a == null)
            {
                a = spr.gameObject.AddComponent<exSpriteAnimation>();
                a.playAutomatically = false;
            }
            a.Play(clip);
            return a;
        }

        public static bool Playing(exSprite spr)
        {
            exSpriteAnimation a = spr != null ? spr.GetComponent<exSpriteAnimation>() : null;
            return a != null && a.IsPlaying();
        }

        public static void Frame(exSprite spr, KitArt.Sheet sheet, string key, int frame)
        {
            if (spr == null) return;
            exSpriteAnimation a = spr.GetComponent<exSpriteAnimation>();
            // A running clip is stopped so the frame set below is the one that stays shown.
            if (a != null && a.IsPlaying()) a.Stop();
            int[] f = sheet.Frames(key);
            // Out-of-range frames are clamped: with 5 frames in the key, frame 9 shows index 4 and
            // frame -1 shows index 0.
            spr.SetSprite(sheet.Atlas, f[Mathf.Clamp(frame, 0, f.Length - 1)]);
        }

        /// <summary>
        /// This overload also nulls the caller's variable, so later null checks skip it; the
        /// overload below leaves the caller's reference untouched.
        /// </summary>
        public static void Kill(ref exSprite spr)
        {
            if (spr != null) UnityEngine.Object.Destroy(spr.gameObject);
            spr = null;
        }

        public static void Kill(exSprite spr)
        {
            if (spr != null) UnityEngine.Object.Destroy(spr.gameObject);
        }

        // Gives the sprite a DepthHandler so it sorts by room depth: z is reset to the shared
        // plane and the depth offset is taken from the sprite's room-local y.
        public static void SortAboveFaces(DrownedGod god, exSprite spr)
        {
            // A sprite that already has a DepthHandler is skipped, so the offset is applied once.
            if (spr == null || spr.GetComponent<DepthHandler>() != null) return;
            Transform tr = spr.transform;
            // A sprite at room-local y 10 gets offset 16; one at y 30 gets -4.
            float off = 26f - god.RoomLocal(tr.position).y;
            tr.position = new Vector3(tr.position.x, tr.position.y, 0f);
            DepthHandler h = spr.gameObject.AddComponent<DepthHandler>();
            KitArt.SetDepthOffset(spr.gameObject, off);
            // AnimDepth is called by name; a failure is logged once as a warning rather than
            // thrown.
            try { Util.Call(h, "AnimDepth", off); }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("telegraph depth", e); }
        }

        // Rounded local placement.
        public static void SetLocal(DrownedGod god, exSprite spr, Vector2 roomLocal)
        {
            if (spr == null) return;
            Vector3 w = god.World(roomLocal);
            // x and y are rounded to whole world units, and the current z is kept.
            spr.transform.position = new Vector3(Mathf.Round(w.x), Mathf.Round(w.y),
                spr.transform.position.z);
        }
    }
}
