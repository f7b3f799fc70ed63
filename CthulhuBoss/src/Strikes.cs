using UnityEngine;

namespace CthulhuBoss
{
    // The Drowned God's strikes: the rake and the ripple hands.
    internal sealed class Strikes
    {
        readonly DrownedGod m_god;

        BossKit.ClipLibrary Env { get { return DrownedTemplates.Env; } }

        public Strikes(DrownedGod god) { m_god = god; }

        #region Rake strike

        private readonly System.Collections.Generic.List<Ripple> m_ripples = new System.Collections.Generic.List<Ripple>();
        exSprite m_arc;

        // Drops the arc sprite.
        public void ClearArc() { Decals.Kill(ref m_arc); }

        // The rake warning for the god's current x: the arc at the pool lip, then the
        // rake's bot-avoid column.
        public void RakeTelegraph(float godX)
        {
            ClearArc();
            // The arc is anchored top-centre at y 26, the pool lip, and drawn at depth 7.
            m_arc = Decals.Make(m_god, Env, "DrownedRakeArc", new Vector2(godX, 26f), exPlane.Anchor.TopCenter, 7f);
            Decals.Play(m_arc, Env["DrownedRakeArc"]);
            // While the faces are active the arc would sort under them, so it is raised again.
            if (m_god.Faces.Active) Decals.SortAboveFaces(m_god, m_arc);
            SpawnRakeAvoid(godX, false);
        }

        // The boss's bot-avoid column for the current rake, fixed at the given x.
        public void SpawnRakeAvoid(float x, bool lie)
        {
            // A null prefab means the template was never built, and the column is skipped rather
            // than spawned.
            var prefab = lie ? DrownedTemplates.AvoidRakeLie : DrownedTemplates.AvoidRake;
            if (prefab == null) return;
            var local = new Vector2(x, 1f);
            // The prefab's centre offset is subtracted so that the column's centre lands on the
            // requested local point.
            BossKit.KitFx.SpawnOwned(prefab,
                (Vector2)m_god.World(local - DrownedTemplates.AvoidRakeCentre), 0, m_god.BodyObject, false);
        }

        // The ripple's matching bot-avoid column over the given spot.
        public void SpawnRippleAvoid(Vector2 p, bool lie)
        {
            var prefab = lie ? DrownedTemplates.AvoidRippleLie : DrownedTemplates.AvoidRipple;
            if (prefab == null) return;
            BossKit.KitFx.SpawnOwned(prefab,
                (Vector2)m_god.World(p - DrownedTemplates.AvoidRippleCentre), 0, m_god.BodyObject, false);
        }

        // The rake: spawned at the god's x, turned to 270 degrees.
        public void RakeStrike(float godX)
        {
            // The warning arc is cleared even if no rake prefab exists, so a stale telegraph never
            // lingers.
            ClearArc();
            var prefab = DrownedTemplates.RakeFx;
            if (prefab == null) return;
            var local = new Vector2(godX, 10f);
            // The rake is turned to 270 degrees; the fifth argument is true here but false for the
            // avoid columns.
            BossKit.KitFx.SpawnOwned(prefab, (Vector2)m_god.World(local - DrownedTemplates.RakeCentreOffset), 270, m_god.BodyObject, true);
            BossKit.KitSelfTest.Note("rake");
        }
        #endregion

        #region Ripple

        // One wave per queued ripple; each reads the hero's feet the moment it appears.
        public void QueueHands(int count, float now)
        {
            // The waves are spaced 0.45 s apart; for example three hands queued at time 10 appear
            // at 10, 10.45 and 10.9.
            for (int i = 0; i < count; i++)
                m_ripples.Add(new Ripple { AppearAt = now + i * 0.45f });
        }

        // One hand on a fixed spot: the ripple warning at the point, then the hand.
        public void HandAt(Vector2 p, float now)
        {
            // A fixed ripple appears at once and keeps its spot, never reading the hero's feet.
            m_ripples.Add(new Ripple { AppearAt = now, P = p, FixedPoint = true });
        }

        public bool AnyRipples { get { return m_ripples.Count > 0; } }

        // Spawn ripple marks at their read instants and step ripples through warn, hand, clear.
        // A spot inside the walls is moved down under the pool lip.
        public void Tick(float now, Vector2? heroFeet)
        {
            // Walking backwards lets RemoveAt run inside the loop without skipping the next
            // ripple.
            for (int i = m_ripples.Count - 1; i >= 0; i--)
            {
                var ripple = m_ripples[i];
                if (!ripple.Appeared)
                {
                    // Not yet due: the ripple stays queued and nothing is drawn.
                    if (now < ripple.AppearAt) continue;
                    if (!ripple.FixedPoint)
                    {
                        // a queued ripple reads the hero's feet when it appears;
                        // with no hero the wave is skipped
                        if (heroFeet == null) { m_ripples.RemoveAt(i); continue; }
                        ripple.P = heroFeet.Value;
                    }
                    // A spot inside the walls is moved to y 25, just under the lip at 26, keeping
                    // its x; a hero at (40, 30) gets a ripple at (40, 25).
                    if (Temple.Walled(ripple.P)) ripple.P = new Vector2(ripple.P.x, 25f);
                    ripple.Appeared = true;
                    // The hand follows 0.9 s after the warning.
                    ripple.HandAt = now + 0.9f;
                    ripple.Spr = Decals.Make(m_god, Env, "DrownedRipple", ripple.P, exPlane.Anchor.MidCenter, 7f);
                    Decals.Play(ripple.Spr, Env["DrownedRipple"]);
                    if (m_god.Faces.Active) Decals.SortAboveFaces(m_god, ripple.Spr);
                    SpawnRippleAvoid(ripple.P, false);
                    // The ripple sound plays from the ripple mark itself.
                    DrownedCues.Play(DrownedCues.Ripple, ripple.Spr.transform);
                }
                else if (now >= ripple.HandAt)
                {
                    var prefab = DrownedTemplates.HandFx;
                    if (prefab != null)
                    {
                        // the hand burst faces up, centred on the spot by the prefab's offset
                        var burst = BossKit.KitFx.SpawnOwned(prefab,
                            (Vector2)m_god.World(ripple.P - DrownedTemplates.HandCentreOffset), 0, m_god.BodyObject, true);
                        // If the spawn returns null, the sound plays from the arena instead.
                        DrownedCues.Play(DrownedCues.Hand, burst != null ? burst.transform : m_god.Arena.transform);
                    }
                    // The mark is removed even when no hand prefab exists, so the ripple never
                    // stays stuck.
                    Decals.Kill(ripple.Spr);
                    m_ripples.RemoveAt(i);
                    BossKit.KitSelfTest.Note("hand");
                }
            }
        }

        #endregion

        // Sorts the strike telegraphs above the faces again.
        public void RaiseTelegraphs()
        {
            Decals.SortAboveFaces(m_god, m_arc);
            // Called when the faces come up after the telegraphs were already drawn.
            foreach (var ripple in m_ripples) Decals.SortAboveFaces(m_god, ripple.Spr);
        }

        public void ClearAll()
        {
            ClearArc();
            // Every ripple's mark is killed before the list is cleared; ripples that have not
            // appeared yet have no sprite.
            foreach (var ripple in m_ripples) Decals.Kill(ripple.Spr);
            m_ripples.Clear();
        }

        private sealed class Ripple
        {
            public float AppearAt;
            public bool Appeared;
            public Vector2 P;
            public float HandAt;
            public exSprite Spr;
            public bool FixedPoint;
        }
    }

    // The temple: the pool and its walls, the four gutter lanes, the four elder signs,
    // the overflow and the dream tint.
    internal sealed class Temple
    {
        readonly DrownedGod m_god;
        exSprite m_overflow;
        bool m_overflowLooping;
        exSprite m_dreamTint;

        BossKit.ClipLibrary Env { get { return DrownedTemplates.Env; } }

        public bool OverflowOn { get; private set; }

        public readonly ElderSign[] Signs = new ElderSign[4];
        public readonly Lane[] Lanes = new Lane[4];

        public Temple(DrownedGod god) { m_god = god; }

        public void Build(Room room)
        {
            // The lip spans x from -72 to 72 at y 26; the sides and pockets close the space out to
            // x of 142 on each side.
            BossKit.KitRoom.AddWall(room, new Rect(-72f, 26f, 144f, 4f), "DrownedPoolLip", 4, true);
            BossKit.KitRoom.AddWall(room, new Rect(72f, 26f, 6f, 30f), "DrownedPoolSideR", 4, true);
            BossKit.KitRoom.AddWall(room, new Rect(-78f, 26f, 6f, 30f), "DrownedPoolSideL", 4, true);
            BossKit.KitRoom.AddWall(room, new Rect(78f, 26f, 64f, 30f), "DrownedPocketR", 4, true);
            BossKit.KitRoom.AddWall(room, new Rect(-142f, 26f, 64f, 30f), "DrownedPocketL", 4, true);

            Decals.Make(m_god, Env, "DrownedBackWall", new Vector2(0f, 24f), exPlane.Anchor.BotCenter, 9.5f);
            Decals.Play(Decals.Make(m_god, Env, "DrownedPool", new Vector2(0f, 24f), exPlane.Anchor.BotCenter, 9f), Env["DrownedPool"]);

            // Each side's lanes share a source at x of ±100, y 50; the outer lane runs at 270
            // degrees and the inner one angles inward at 330 or 210.
            Lanes[0] = new Lane(this, 0, new Vector2(-100f, 50f), 270f, "DrownedGutterOuterL", new Vector2(-100.5f, -11f));
            Lanes[1] = new Lane(this, 1, new Vector2(-100f, 50f), 330f, "DrownedGutterInnerL", new Vector2(-35f, 12.5f));
            Lanes[2] = new Lane(this, 2, new Vector2(100f, 50f), 270f, "DrownedGutterOuterR", new Vector2(99.5f, -11f));
            Lanes[3] = new Lane(this, 3, new Vector2(100f, 50f), 210f, "DrownedGutterInnerR", new Vector2(35f, 12.5f));
            // Decals are built after all four lanes exist.
            foreach (var lane in Lanes) lane.BuildDecals();

            // Sign index is used for the ring decal names and for Crack's index.
            Signs[0] = new ElderSign(this, 0, new Vector2(-120f, -2f));
            Signs[1] = new ElderSign(this, 1, new Vector2(120f, -2f));
            Signs[2] = new ElderSign(this, 2, new Vector2(-50f, -54f));
            Signs[3] = new ElderSign(this, 3, new Vector2(50f, -54f));

            m_dreamTint = Decals.Make(m_god, Env, "DrownedDreamTint", Vector2.zero, exPlane.Anchor.MidCenter, 9.8f);
            Decals.Play(m_dreamTint, Env["DrownedDreamTint"]);
            // The tint is built and started now but kept hidden until SetDreamTint turns it on.
            m_dreamTint.gameObject.SetActive(false);
        }

        internal DrownedGod God { get { return m_god; } }

        // True when a point is inside the pool box.
        public static bool InPoolBox(Vector2 p)
        {
            // The pool box reaches out to the side walls' outer edge at ±78.
            return Mathf.Abs(p.x) <= 78f && p.y >= 26f;
        }

        // True when a point is inside the walled area above the pool lip.
        public static bool Walled(Vector2 p)
        {
            // Takes in the pockets as well, out to ±142, everything at or above the lip.
            return p.y >= 26f && Mathf.Abs(p.x) <= 142f;
        }

        public void Tick(float now)
        {
            // Entries stay null until Build has run, so Tick is safe to call before then.
            foreach (var sign in Signs)
                if (sign != null) sign.Tick(now);
            foreach (var lane in Lanes)
                if (lane != null) lane.Tick(now);
            // once the overflow's intro has played out, it loops
            if (m_overflow != null && !m_overflowLooping && !Decals.Playing(m_overflow))
            {
                m_overflowLooping = true;
                Decals.Play(m_overflow, Env["DrownedOverflowLoop"]);
            }
        }

        // True when a point is within a clean elder sign.
        public bool InCleanSign(Vector2 p)
        {
            foreach (var sign in Signs)
            {
                if (sign != null && sign.State == ElderSign.Kind.Clean)
                {
                    // 676 is 26 squared, so a point counts when it is within 26 units of a clean
                    // sign's centre.
                    if ((p - sign.Centre).sqrMagnitude <= 676f) return true;
                }
            }
            return false;
        }

        // True when a point stands in the overflow or in a wet lane.
        public bool InWater(Vector2 p, float now)
        {
            // The overflow covers |x| up to 80 and y from 0 to 26, the floor band in front of the
            // pool lip.
            if (OverflowOn && Mathf.Abs(p.x) <= 80f && p.y >= 0f && p.y <= 26f) return true;
            foreach (var lane in Lanes)
            {
                if (lane != null && lane.WetAt(p, now)) return true;
            }
            return false;
        }

        public void SetDreamTint(bool on)
        {
            if (m_dreamTint == null) return;
            m_dreamTint.gameObject.SetActive(on);
            if (on) Decals.Play(m_dreamTint, Env["DrownedDreamTint"]);
        }

        public void StartOverflow()
        {
            // A second start does nothing, so the intro never restarts.
            if (OverflowOn) return;
            OverflowOn = true;
            m_overflow = Decals.Make(m_god, Env, "DrownedOverflowIn", new Vector2(0f, 0f), exPlane.Anchor.BotCenter, 8.45f);
            Decals.Play(m_overflow, Env["DrownedOverflowIn"]);
        }

        public void Crack(int sign)
        {
            // An out-of-range or unbuilt index is ignored.
            if (sign >= 0 && sign < Signs.Length && Signs[sign] != null) Signs[sign].Crack();
        }

        public void CleanseAll(float now)
        {
            foreach (var sign in Signs)
                if (sign != null && sign.State == ElderSign.Kind.Fouled) sign.Cleanse(now);
        }

        public void DrainAll(float now)
        {
            foreach (var lane in Lanes)
                if (lane != null) lane.Drain(now);
        }

        public void ClearGlow()
        {
            foreach (var lane in Lanes)
                if (lane != null) lane.SetGlow(false);
        }

        // The lane on the given side whose angle is nearest the aim.
        public Lane LaneFor(int side, float aimDeg)
        {
            // Lanes are stored as outer then inner per side, so side 0 is left and side 1 is
            // right.
            var outer = Lanes[side * 2];
            var inner = Lanes[side * 2 + 1];
            // On a tie the outer lane wins.
            return Mathf.Abs(Mathf.DeltaAngle(aimDeg, outer.Angle)) <= Mathf.Abs(Mathf.DeltaAngle(aimDeg, inner.Angle))
                ? outer : inner;
        }

        internal exSprite MakeDecal(string key, Vector2 local, exPlane.Anchor anchor, float z)
        {
            return Decals.Make(m_god, Env, key, local, anchor, z);
        }

        internal exSpriteAnimClip Clip(string key) { return Env[key]; }
    }

    // One elder sign: clean, fouled for a while and then cleansed back, or cracked for good.
    internal sealed class ElderSign
    {
        readonly Temple m_temple;
        public readonly int Index;
        public readonly Vector2 Centre;
        readonly exSprite m_inlay;
        readonly exSprite m_ring;
        readonly exSprite m_ringFouled;
        float m_until;
        string m_next;
        float m_nextAt;

        public enum Kind
        {
            Clean = 0,
            Fouled = 1,
            Cracked = 2,
        }

        public Kind State { get; private set; }

        public ElderSign(Temple temple, int index, Vector2 centre)
        {
            m_temple = temple;
            Index = index;
            Centre = centre;
            m_ring = temple.MakeDecal("DrownedSignRing" + index, centre, exPlane.Anchor.MidCenter, 8.2f);
            m_ringFouled = temple.MakeDecal("DrownedSignRing" + index + "Fouled", centre, exPlane.Anchor.MidCenter, 8.2f);
            // Both rings are made up front, and only one is ever shown at a time.
            m_ringFouled.gameObject.SetActive(false);
            m_inlay = temple.MakeDecal("DrownedSignClean", centre, exPlane.Anchor.MidCenter, 8f);
            Decals.Play(m_inlay, temple.Clip("DrownedSignClean"));
            State = Kind.Clean;
        }

        // Fouls a clean sign for ten seconds.
        public void Foul(float now)
        {
            // A sign already fouled or cracked does not get its timer reset.
            if (State != Kind.Clean) return;
            State = Kind.Fouled;
            m_until = now + 10f;
            Decals.Play(m_inlay, m_temple.Clip("DrownedSignFoul"));
            m_next = "DrownedSignFouled";
            // The fouled loop is set to follow when the foul clip has run its length.
            m_nextAt = now + m_temple.Clip("DrownedSignFoul").length;
            m_ring.gameObject.SetActive(false);
            m_ringFouled.gameObject.SetActive(true);
            DrownedCues.Play(DrownedCues.Foul, m_inlay.transform);
            BossKit.KitSelfTest.Note("sign " + Index + " fouled");
        }

        public void Cleanse(float now)
        {
            if (State != Kind.Fouled) return;
            State = Kind.Clean;
            Decals.Play(m_inlay, m_temple.Clip("DrownedSignCleanse"));
            m_next = "DrownedSignClean";
            m_nextAt = now + m_temple.Clip("DrownedSignCleanse").length;
            m_ringFouled.gameObject.SetActive(false);
            m_ring.gameObject.SetActive(true);
        }

        public void Crack()
        {
            // Crack takes any state and is final: Tick, Foul and Cleanse all return early
            // afterwards.
            State = Kind.Cracked;
            // The pending follow-up is dropped so it cannot overwrite the cracked frame.
            m_next = null;
            Decals.Frame(m_inlay, DrownedTemplates.Env.Sheet, "DrownedSignCracked", 0);
            m_ring.gameObject.SetActive(false);
            m_ringFouled.gameObject.SetActive(false);
        }

        public void Tick(float now)
        {
            if (State == Kind.Cracked) return;
            // the follow-up clip starts when the transition clip is over
            if (m_next != null)
            {
                // The follow-up also starts early if the transition clip has stopped before its
                // expected length.
                if (now >= m_nextAt || !Decals.Playing(m_inlay))
                {
                    Decals.Play(m_inlay, m_temple.Clip(m_next));
                    m_next = null;
                }
            }
            // A fouled sign cleanses itself ten seconds after it was fouled.
            if (State == Kind.Fouled && now >= m_until) Cleanse(now);
        }
    }
}
