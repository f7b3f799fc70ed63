/*
 * Runtime glue for one boss body: Setup caches the sibling components and registers the body in
 * three static lookups keyed by instance id, and OnDestroy removes those entries. AfterInit
 * depends on that cache, since it uses Health and Player to apply the damage cap and boss
 * resistance and to subscribe OnDie. Hits arrive through OnDamaged, which plays a throttled hurt
 * sound and raises Damaged. Death goes through OnDie, which marks the body dead once, stops its
 * coroutines, movement overrides and brain, and raises Died. Cutscene holds share a counter that
 * works as a token, so any later hold, cancel or EndAction makes a pending end timer do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit
{
    /// <summary>Per-body runtime component of a kit boss body.</summary>
    public sealed class KitBody : MonoBehaviour
    {
        /// <summary>
        /// Set only by OnDie; from then on Alive is false and OnDie and OnDamaged return at once.
        /// </summary>
        private bool m_dead;
        /// <summary>
        /// Lets OnDestroy skip the lookups for a component that never went through Setup.
        /// </summary>
        private bool m_registered;
        public bool RefuseStatuses = false;
        /// <summary>
        /// True only while Stun's own Player.Stun call runs; the finally resets it even if that
        /// call throws.
        /// </summary>
        internal bool AllowStun = false;
        private bool m_holdVulnerable;
        private AudioCue m_hurt;
        public Func<Vector3?> VelocityOverride;
        /// <summary>
        /// Cutscene token: each hold takes the next value, and a timer ends the cutscene only if
        /// the value has not moved since.
        /// </summary>
        private int m_cutsceneId;
        public bool KeepInRoom = true;
        public bool GuardStuns = true;
        /// <summary>
        /// Effect scales keyed by template name, which MsgOnObjectSpawn matches against spawned
        /// names with the clone suffix stripped.
        /// </summary>
        private readonly Dictionary<string, float> m_scales = new Dictionary<string, float>();
        /// <summary>
        /// The first hurt sound starts at -10 so it can play at once; later ones need at least
        /// m_hurtGap seconds between them.
        /// </summary>
        private float m_hurtGap = 0.25f, m_lastHurt = -10f;

        /// <summary>
        /// Lookups from the Player, PlayerMovement or GameObject instance id back to the body,
        /// filled in Setup and emptied in OnDestroy.
        /// </summary>
        internal static readonly Dictionary<int, KitBody> ByPlayer = new Dictionary<int, KitBody>();
        internal static readonly Dictionary<int, KitBody> ByMovement = new Dictionary<int, KitBody>();
        internal static readonly Dictionary<int, KitBody> ByGameObject = new Dictionary<int, KitBody>();

        public KitBoss Boss { get; private set; }
        public Player Player { get; private set; }
        public Health Health { get; private set; }
        public PlayerMovement Movement { get; private set; }
        public KitBrain Brain { get; private set; }
        public exSpriteAnimation Anim { get; private set; }
        public Rigidbody Body { get; private set; }

        public bool IsLife { get; internal set; }

        internal BodySpec Spec { get; private set; }

        /// <summary>
        /// False after OnDie, without a Health, or once the Health reports death.
        /// </summary>
        public bool Alive { get { return !m_dead && Health != null && Health.IsAlive(); } }

        /// <summary>Stuns the body with AllowStun raised for the call, then plays the optional loop clip.</summary>
        public void Stun(float time, exSpriteAnimClip loopClip = null)
        {
            if (!Alive)
                return;
            AllowStun = true;
            try { Player.Stun(time, false); }
            finally { AllowStun = false; }
            if (loopClip != null && Anim != null)
                Anim.Play(loopClip);
        }

        public void SetVulnerable(bool on)
        {
            // Opening needs a living body, but closing is allowed after death.
            if (Health == null || on && !Alive)
                return;
            if (on) Health.AnimVulnerableOn();
            else Health.AnimVulnerableOff();
        }

        /// <summary>Keeps the weakpoint open, re-asserted every frame while the body is alive.</summary>
        public bool HoldVulnerable
        {
            get { return m_holdVulnerable; }
            // Acts only on a change, so setting the same value twice does not replay the
            // animation.
            set { if (m_holdVulnerable == value) return; m_holdVulnerable = value; SetVulnerable(value); }
        }

        private void Update()
        {
            // Re-opens the weakpoint every frame while held; OnDie clears the hold, so a dead body
            // stops.
            if (!m_holdVulnerable || !Alive || Health == null)
                return;
            try { Health.AnimVulnerableOn(); }
            catch (Exception e) { Kit.Log.WarnOnce("hold vulnerable " + name, e); }
        }

        /// <summary>Scales the props spawned from this template by the body; a scale of 1 or below 0 clears it.</summary>
        public void ScaleEffect(GameObject fxTemplate, float scale)
        {
            if (fxTemplate == null)
                return;
            // Zero, negative and near-1 scales remove the entry; 1.5 is stored, while 0 and -1
            // both clear it.
            if (scale <= 0f || Mathf.Approximately(scale, 1f))
                m_scales.Remove(fxTemplate.name);
            else
                m_scales[fxTemplate.name] = scale;
        }
        public void SetHurtSound(AudioCue cue, float gap = 0.25f) { m_hurt = cue; m_hurtGap = gap; }
        public event Action<DamageInfo> Damaged;
        public event Action<DamageInfo> Died;

        internal void Setup(KitBoss boss, BodySpec spec, KitBrain brain)
        {
            Boss = boss;
            Spec = spec;
            Player = GetComponent<Player>();
            Health = GetComponent<Health>();
            Movement = GetComponent<PlayerMovement>();
            Brain = brain;
            Anim = GetComponent<exSpriteAnimation>();
            Body = GetComponent<Rigidbody>();
            // Each entry is overwritten for the same instance id, so the lookups hold at most one
            // body per id.
            if (Player != null) ByPlayer[Player.GetInstanceID()] = this;
            if (Movement != null) ByMovement[Movement.GetInstanceID()] = this;
            ByGameObject[gameObject.GetInstanceID()] = this;
            m_registered = true;
        }

        internal void AfterInit()
        {
            // A cap of 0 or less leaves the Health's per-hit limit untouched.
            if (Spec != null && Spec.MaxDamagePerHit > 0f)
                Health.SetMaxDamagePerHit(Spec.MaxDamagePerHit);
            // Falls back to 1 if reading the balance multiplier throws.
            float resist = 1f;
            try { resist = SystemBalance.BossResistanceMultiplier; }
            catch (Exception e) { Kit.Log.WarnOnce("boss resistance multiplier", e); }
            Health.ModifyDamageResistance(Util.BossStack(resist));
            // A second call would subscribe again, but the m_dead check in OnDie makes a repeated
            // death call return early.
            Player.CallbackOnDie += OnDie;
            if (Brain != null)
                Brain.SetMove(Vector2.right, 0f);
        }

        private void OnDie(Player p, DamageInfo info)
        {
            if (m_dead)
                return;
            m_dead = true;
            // Clears the hold without calling SetVulnerable, so the weakpoint is not animated
            // closed on death.
            m_holdVulnerable = false;
            try
            {
                StopAllCoroutines();
                if (Movement != null)
                {
                    Movement.ResetInputOverride();
                    Movement.ResetSpeedMultiplier();
                }
                if (Brain != null)
                    Brain.Stop();
            }
            catch (Exception e) { Kit.Log.WarnOnce("body die " + name, e); }
            // Died is raised after the cleanup, even when the cleanup threw.
            var h = Died;
            if (h != null)
                try { h(info); }
                catch (Exception e) { Kit.Log.WarnOnce("body died event " + name, e); }
        }

        private void OnDamaged(DamageInfo info)
        {
            if (m_dead || Health == null) return;
            try
            {
                // The sound needs a source player, a hit with damage, a status or a stun, and the
                // gap since the last sound; with a gap of 0.25, hits at 1.0 and 1.1 play only
                // once.
                if (m_hurt != null && info != null && info.m_source != null && info.m_source.m_sourcePlayer != null
                    && (info.m_amount != 0f || info.m_status != null || info.m_stunTime > 0f)
                    && Time.time - m_lastHurt >= m_hurtGap)
                {
                    m_lastHurt = Time.time;
                    Util.PlaySound(m_hurt, transform);
                }
            }
            catch (Exception e) { Kit.Log.WarnOnce("hurt sound " + name, e); }
            var h = Damaged;
            if (h != null)
                try { h(info); }
                catch (Exception e) { Kit.Log.WarnOnce("body damaged event " + name, e); }
        }

        /// <summary>Child props re-sized after their own spawn, keeping their horizontal flip.</summary>
        private void MsgOnObjectSpawn(GameObject obj)
        {
            // Without any registered scales, spawns are not looked up at all.
            if (obj == null || m_scales.Count == 0) return;
            float scale;
            if (m_scales.TryGetValue(Util.StripClone(obj.name), out scale))
            {
                Vector3 l = obj.transform.localScale;
                // Keeps the sign of x and forces z to 1; a prop at x -2 with scale 1.5 becomes
                // (-1.5, 1.5, 1), and x = 0 counts as positive.
                obj.transform.localScale = new Vector3(Mathf.Sign(l.x == 0f ? 1f : l.x) * scale, scale, 1f);
            }
        }

        public void Freeze(bool frozen)
        {
            // Only freezing does anything, by stopping the brain; unfreezing leaves it as it is.
            if (frozen && Brain != null)
                Brain.Stop();
        }

        public void PlayStatus(exSpriteAnimClip clip)
        {
            if (!Alive || clip == null)
                return;
            Player.StartStatusAnimation(clip);
        }

        /// <summary>Plays the clip and holds StateCutscene through its whole length.</summary>
        public void PlayCutscene(exSpriteAnimClip clip, bool collisionOff = false)
        {
            if (!Alive || clip == null)
                return;
            HoldCutscene(clip, clip.length, collisionOff);
        }

        /// <summary>Starts the cutscene and ends it after <paramref name="holdSeconds"/> of game time, unless a later
        /// cutscene or action end has come in between.</summary>
        public void HoldCutscene(exSpriteAnimClip clip, float holdSeconds, bool collisionOff = false)
        {
            if (!Alive || clip == null)
                return;
            // Takes a new token before starting, which makes any earlier pending timer do nothing.
            int id = ++m_cutsceneId;
            Player.StartCutscene(clip, collisionOff);
            // A hold of 0 or less starts no timer, so the cutscene stays open until EndAction or a
            // new cutscene.
            if (holdSeconds > 0f)
                StartCoroutine(EndCutsceneAfter(holdSeconds, id));
        }

        /// <summary>A cutscene release that lost a race to the action's end: the stale timer vetoes itself.</summary>
        public void CancelCutsceneEnd()
        {
            // Moves the token forward without starting anything, so the current timer finds a
            // different id and does nothing.
            m_cutsceneId++;
        }

        private IEnumerator EndCutsceneAfter(float t, int id)
        {
            // Steps the game-time wait by hand and forwards each yield, so the end follows that
            // wait and not plain seconds.
            IEnumerator wait = KitBoss.WaitGameTime(t);
            while (wait.MoveNext())
                yield return wait.Current;
            // Ends only if no newer token was taken, the body lives and the Player is still in the
            // cutscene state.
            if (id == m_cutsceneId && Alive && Player.GetState() == Player.ePlayerState.StateCutscene)
                Player.EndCutscene();
        }

        /// <summary>Ends an open animation or cutscene hold and vetoes the pending timer.</summary>
        public void EndAction()
        {
            // The token moves before the alive check, so pending timers are stopped on a dead body
            // too.
            m_cutsceneId++;
            if (!Alive)
                return;
            Player.ePlayerState state = Player.GetState();
            // Only animation or cutscene states are ended; any other state is left alone.
            if (state == Player.ePlayerState.StateAnimation || state == Player.ePlayerState.StateCutscene)
                Player.EndCutscene();
        }

        private void OnDestroy()
        {
            // Unregistered bodies have nothing to remove, and the flag stops a second removal.
            if (!m_registered)
                return;
            if (Player != null) ByPlayer.Remove(Player.GetInstanceID());
            if (Movement != null) ByMovement.Remove(Movement.GetInstanceID());
            ByGameObject.Remove(gameObject.GetInstanceID());
            m_registered = false;
        }
    }
}
