/*
 * Runs a phase of three faces: Begin spawns them at slot x -44, 0 and 44, picks one at random as
 * real, and gives each false face its own hero-only hit trigger. The god drives Tick with the time
 * and the hero's feet. Tick moves faces from the appear clip to the loop, confirms or drops
 * pending hits on false faces, aims the real face's pupils and, once the phase is inactive, drops
 * faces whose sprite is gone. The god reports real-face hits through RealStruck, so a false face
 * touched by the same swing within 0.1 s does not burst. End fades faces out; Clear destroys them
 * at once.
 */
using System;
using System.Collections.Generic;
using BossKit;
using UnityEngine;

namespace CthulhuBoss
{
    // Dream phase: three faces rise, one of them is the god. The real face's pupils follow the
    // hero; a false face bursts when struck. Tick is driven by the god (it needs the hero position).
    internal sealed class Dream
    {
        private sealed class Face
        {
            /// <summary>
            /// Room-local x of this face's slot.
            /// </summary>
            public float SlotX;
            public bool Real;
            public exSprite Spr;
            public exSprite Pupils;
            public Hittable Hit;          // false faces only: the trigger
            public bool Gone;
            /// <summary>
            /// Set once the face has switched to its loop clip; pupils and trigger are enabled at
            /// that moment.
            /// </summary>
            public bool Looping;
            public float LoopAt;          // eyes-in anim done -> loop
            /// <summary>
            /// A value of -1 means no destruction is scheduled; Tick destroys the sprite once the
            /// time passes a positive value.
            /// </summary>
            public float KillAt = -1f;
            public float PendingAt = -1f; // false face: a hit swing lands at this time
        }

        private readonly DrownedGod m_god;
        private ClipLibrary Lib { get { return DrownedTemplates.Body; } }
        private readonly List<Face> m_faces = new List<Face>();
        /// <summary>
        /// Starts at negative infinity so SameSwing is false until a real strike has been recorded.
        /// </summary>
        private float m_realHitAt = float.NegativeInfinity;

        public int RealSlot { get; private set; }
        /// <summary>
        /// Index of a live face picked at random, falling back to RealSlot when none is left;
        /// BotTargetLocal turns it into a point.
        /// </summary>
        public int BotSlot { get; private set; }
        public bool Active { get; private set; }
        public bool Revealed { get; private set; }

        public Dream(DrownedGod god) { m_god = god; }

        /// <summary>
        /// Slot 0, 1 and 2 give x -44, 0 and 44.
        /// </summary>
        public float SlotX(int i) { return (i - 1) * 44f; }

        public void Begin(float now)
        {
            // Clearing first means a repeated Begin leaves no old faces or triggers behind.
            Clear();
            Active = true;
            RealSlot = UnityEngine.Random.Range(0, 3);
            for (int i = 0; i < 3; i++)
            {
                Face f = new Face();
                f.SlotX = SlotX(i);
                f.Real = i == RealSlot;
                Vector3 c = m_god.World(new Vector2(f.SlotX, 20f));
                f.Spr = KitArt.CreateSprite(m_god.Arena.transform, Lib.Sheet, "DrownedFaceAppear", 0, c,
                    exPlane.Anchor.BotCenter, true, 7f);
                Decals.Play(f.Spr, Lib["DrownedFaceAppear"]);
                // Tick switches each face to its loop clip 0.5 s after Begin.
                f.LoopAt = now + 0.5f;
                f.Pupils = KitArt.CreateSprite(f.Spr.transform, Lib.Sheet,
                    f.Real ? "DrownedPupilsReal" : "DrownedPupilsFalse", 1, c,
                    exPlane.Anchor.BotCenter, false, 0f);
                // The pupils sit under the face sprite, slightly in front at z -0.05, and stay
                // hidden until the loop starts.
                f.Pupils.transform.localPosition =
                    new Vector3(0f, 0f, -0.05f);
                f.Pupils.gameObject.SetActive(false);
                if (!f.Real)
                {
                    Face fr = f;
                    // The trigger is a 40 by 26 box centred at room-local y 33, above the face's
                    // base at y 20, and accepts only hero damage.
                    f.Hit = Hittable.Create(null, "DrownedFalseFace",
                        m_god.World(new Vector2(f.SlotX, 33f)), new Vector2(40f, 26f),
                        eAllowedDamageSource.Hero, delegate(Hittable hit, DamageInfo info)
                        {
                            OnFalseHit(fr, info);
                        }, true, 14, 1f);
                    f.Hit.FlashOnHit = false;
                    f.Hit.MinGap = 0.12f;
                    // The trigger stays off during the appear clip and is enabled together with
                    // the loop.
                    f.Hit.SetActive(false);
                    m_god.TrackRoot(f.Hit.gameObject);
                }
                m_faces.Add(f);
            }
            PickBotSlot();
            m_realHitAt = float.NegativeInfinity;
            m_nextPupil = now;
            KitSelfTest.Note("dream: real face in slot " + RealSlot);
        }

        public void RealStruck(float now) { m_realHitAt = now; }

        private bool SameSwing(float at)
        {
            // The check is inclusive: with a real strike at 2.00, a contact at 2.08 or 2.10 counts
            // as the same swing, and one at 2.15 does not.
            return Mathf.Abs(at - m_realHitAt) <= 0.1f;
        }

        private void OnFalseHit(Face f, DamageInfo info)
        {
            if (f.Gone || !Active || !KitHealth.IsHeroHit(info)) return;
            // A two-tap swing strikes the real face and then reaches the false one: that second
            // contact must not burst it.
            if (SameSwing(m_god.Now))
            {
                KitSelfTest.Note("false face reached by the swing that struck the real face: ignored");
                return;
            }
            // Only the first contact time is kept, so repeated contacts do not push the
            // confirmation back.
            if (f.PendingAt < 0f) f.PendingAt = m_god.Now;
        }

        private void Burst(Face f)
        {
            f.Gone = true;
            f.PendingAt = -1f;
            Decals.Play(f.Spr, Lib["DrownedFaceBurst"]);
            // Tick destroys the sprite 0.5 s later, after the burst clip has had time to play.
            f.KillAt = m_god.Now + 0.5f;
            if (f.Pupils != null) f.Pupils.gameObject.SetActive(false);
            if (f.Hit != null) f.Hit.SetActive(false);
            DrownedCues.Play(DrownedCues.FalseBurst, f.Spr.transform);
            m_god.FalseFaceBurst();
            // BotSlot is picked again from the faces still standing, so it cannot stay on the one
            // that just burst.
            PickBotSlot();
            KitSelfTest.Note("false face burst");
        }

        private void PickBotSlot()
        {
            List<int> live = new List<int>();
            for (int i = 0; i < m_faces.Count; i++) if (!m_faces[i].Gone) live.Add(i);
            BotSlot = live.Count > 0 ? live[UnityEngine.Random.Range(0, live.Count)] : RealSlot;
        }

        private float m_nextPupil;

        public void Tick(float now, Vector2? heroFeet)
        {
            // Becomes true when at least one face enters its loop during this call, which triggers
            // the one-time reveal below.
            bool allLooping = false;
            for (int i = 0; i < m_faces.Count; i++)
            {
                Face f = m_faces[i];
                if (f.Spr == null) continue;
                if (f.KillAt > 0f && now >= f.KillAt)
                {
                    Decals.Kill(f.Spr);
                    f.Spr = null;
                    continue;
                }
                if (f.PendingAt >= 0f && !f.Gone && Active)
                {
                    // A hit that falls within the window of the real face's strike belongs to the
                    // same swing and is dropped; otherwise the burst is confirmed after the window.
                    if (SameSwing(f.PendingAt))
                    {
                        f.PendingAt = -1f;
                        KitSelfTest.Note("false face reached by the swing that struck the real face: ignored");
                    }
                    else if (now >= f.PendingAt + 0.1f)
                    {
                        Burst(f);
                        continue;
                    }
                }
                if (!f.Gone && Active && !f.Looping && now >= f.LoopAt)
                {
                    f.Looping = true;
                    allLooping = true;
                    Decals.Play(f.Spr, Lib["DrownedFaceLoop"]);
                    if (f.Pupils != null) f.Pupils.gameObject.SetActive(true);
                    if (f.Hit != null) f.Hit.SetActive(true);
                }
            }
            if (allLooping && Active && !Revealed)
            {
                Revealed = true;
                m_god.FacesRevealed();
            }
            // Pupil frames are refreshed at most once every 0.1 s, and only while the hero
            // position is known.
            if (Active && heroFeet.HasValue && now >= m_nextPupil)
            {
                m_nextPupil = now + 0.1f;
                foreach (Face f in m_faces)
                {
                    if (!f.Real || f.Gone || f.Pupils == null || !f.Pupils.gameObject.activeSelf) continue;
                    Decals.Frame(f.Pupils, Lib.Sheet, "DrownedPupilsReal",
                        PupilFrame(f.SlotX, heroFeet.Value));
                }
            }
            // After End, each face is removed from the list only once its fade has finished and
            // its sprite is destroyed.
            if (!Active) m_faces.RemoveAll(delegate(Face f) { return f.Spr == null; });
        }

        public static int PupilFrame(float slotX, Vector2 hero)
        {
            // Example for slot x 44: a hero at (40, 5) gives dx -4 and frame 1; at (30, 20) dx is
            // -14 with y at least 14, giving frame 0; at (60, 5) dx is 16, giving frame 4.
            float dx = hero.x - slotX;
            if (Mathf.Abs(dx) < 12f) return 1;
            if (hero.y >= 14f) return dx < 0f ? 0 : 2;
            return dx < 0f ? 3 : 4;
        }

        // Eyes shut, faces fade out.
        public void End(float now)
        {
            // A second call does nothing, and faces that already burst keep their own kill time.
            if (!Active) return;
            Active = false;
            Revealed = false;
            foreach (Face f in m_faces)
            {
                if (f.Hit != null) { UnityEngine.Object.Destroy(f.Hit.gameObject); f.Hit = null; }
                if (f.Pupils != null) { Decals.Kill(f.Pupils); f.Pupils = null; }
                // Faces already gone are skipped, so their burst clip is not replaced by the fade.
                if (f.Spr != null && !f.Gone)
                {
                    f.Gone = true;
                    Decals.Play(f.Spr, Lib["DrownedFaceFade"]);
                    f.KillAt = now + 0.4f;
                }
            }
        }

        /// <summary>
        /// Unlike End, everything is destroyed immediately, with no fade.
        /// </summary>
        public void Clear()
        {
            Active = false;
            Revealed = false;
            foreach (Face f in m_faces)
            {
                if (f.Hit != null) UnityEngine.Object.Destroy(f.Hit.gameObject);
                Decals.Kill(f.Spr);
            }
            m_faces.Clear();
        }

        /// <summary>
        /// Uses the same height as the false-face trigger centre.
        /// </summary>
        public Vector2 BotTargetLocal() { return new Vector2(SlotX(BotSlot),
            33f); }
    }
}
