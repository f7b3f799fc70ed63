using BepInEx;
using BepInEx.Logging;
using System;
using UnityEngine;
using BossKit;

// ============================================================
// GOBLIN KING GRUKK - BOSS FIGHT
// ============================================================

namespace GoblinKingBoss
{
    // ----------------------------------------------------------
    // The cart's track, simulated. Pure C#, dt-stepped:
    //   * no overshoot by construction (Fetch clamps by the speed
    //     envelope: it can always stop by the target),
    //   * Halted is exactly the target, forever,
    //   * Brake: skid, stand (1.2s), pull back up to the cruise.
    internal struct CartSim
    {
        public float S;          // stored s, wrapped to the ring
        public float V;
        public int Dir;          // +1 / -1 against ring ordering
        public CartMode Mode;
        public float Cruise;     // calm cruise cap; panic = *1.25
        public bool Panic;
        public float HaltS;
        public float FetchMax;
        // brake vocabulary
        public BrakePhase Brake;
        public float BrakeTimer;
        public float BrakeDecel;

        public float CruiseTarget { get { return Cruise * (Panic ? Tuning.PanicMult : 1f); } }

        /// <summary>
        /// HaltAt switches from any mode, including a running brake, and drops that brake at once.
        /// The target is wrapped so that Ahead compares positions in ring coordinates.
        /// </summary>
        public void HaltAt(float s, float vmax)
        {
            Mode = CartMode.Fetch;
            HaltS = RailLine.Wrap(s);
            FetchMax = vmax;
            Brake = BrakePhase.None;
        }

        // Only from cruise: skid to 0, stand, pull back to cruise.
        public bool StartBrake()
        {
            // Brake is refused outside Cruise, so Fetch and Halted never enter a skid. Callers see
            // this through the false return.
            if (Mode != CartMode.Cruise) return false;
            Mode = CartMode.Braked;
            // A cart that is already at rest goes straight to Stand. Dividing nothing over 8 units
            // would give a zero deceleration, and Skid would then never end.
            if (V > 0.01f)
            {
                Brake = BrakePhase.Skid;
                // The deceleration comes from v^2 = 2ad with d = 8, so the skid covers about 8
                // units whatever the entry speed. For example, V = 16 gives 16*16/16 = 16 units
                // per second squared, which stops the cart in 1 second.
                BrakeDecel = V * V / (2f * Tuning.BrakeSkid);   // stops over 8 world units
            }
            else
            {
                V = 0f;
                Brake = BrakePhase.Stand;
                BrakeTimer = Tuning.BrakeStand;
            }
            return true;
        }

        public bool Moving { get { return V > 0.01f; } }

        // One dt step; returns true on the tick it freezes (Fetch halt).
        public bool Step(float dt)
        {
            bool froze = false;
            switch (Mode)
            {
                case CartMode.Cruise:
                    V = Mathf.MoveTowards(V, CruiseTarget, Tuning.CartAccel * dt);
                    S = RailLine.Wrap(S + Dir * V * dt);
                    break;

                case CartMode.Fetch:
                {
                    float ahead = RailLine.Ahead(S, HaltS, Dir);
                    // Within 0.05 units the cart is treated as arrived. Without this the envelope
                    // would shrink the speed toward zero near the target and the cart would crawl
                    // toward it indefinitely.
                    if (ahead < 0.05f)
                    {
                        S = HaltS; V = 0f; Mode = CartMode.Halted;
                        froze = true;
                        break;
                    }
                    // The envelope lets the speed fall to zero exactly at the target: at 8 units
                    // out or more it is FetchMax, at 2 units out it is FetchMax * sqrt(0.25) =
                    // half. No overshoot depends on this cap being applied after the acceleration
                    // step.
                    float env = FetchMax * Mathf.Sqrt(Mathf.Min(1f, ahead / Tuning.FetchSlowDist));
                    V = Mathf.Min(Mathf.MoveTowards(V, FetchMax, Tuning.CartAccel * dt), env);
                    float step = V * dt;
                    // Even under the envelope, a single large dt can carry the cart past the
                    // target, so a step that would reach or pass it snaps to HaltS instead of
                    // wrapping beyond it.
                    if (step >= ahead)
                    {
                        S = HaltS; V = 0f; Mode = CartMode.Halted;
                        froze = true;
                    }
                    else S = RailLine.Wrap(S + Dir * step);
                    break;
                }

                case CartMode.Halted:
                    V = 0f;
                    break;

                case CartMode.Braked:
                    switch (Brake)
                    {
                        case BrakePhase.Skid:
                            V = Mathf.Max(0f, V - BrakeDecel * dt);
                            S = RailLine.Wrap(S + Dir * V * dt);
                            // The Max(0) clamp above guarantees V reaches exactly zero here, so
                            // this check cannot be skipped by a negative speed.
                            if (V <= 0f) { Brake = BrakePhase.Stand; BrakeTimer = Tuning.BrakeStand; }
                            break;
                        case BrakePhase.Stand:
                            V = 0f;
                            BrakeTimer -= dt;
                            // BrakeTimer is reset to 0 because Pull counts it upward as the ramp
                            // time.
                            if (BrakeTimer <= 0f) { Brake = BrakePhase.Pull; BrakeTimer = 0f; }
                            break;
                        case BrakePhase.Pull:
                            BrakeTimer += dt;
                            // The speed ramps linearly to the current cruise target over 0.5 s. At
                            // 0.25 s it is half the cruise. Because Panic is read each tick,
                            // toggling it during the ramp changes the target.
                            V = CruiseTarget * Mathf.Min(1f, BrakeTimer / Tuning.BrakePullAway);
                            S = RailLine.Wrap(S + Dir * V * dt);
                            if (BrakeTimer >= Tuning.BrakePullAway) { Brake = BrakePhase.None; Mode = CartMode.Cruise; }
                            break;
                        // A Braked mode with no phase set, for instance after HaltAt cleared Brake
                        // while in Braked, falls back to cruising.
                        default:
                            Mode = CartMode.Cruise;
                            break;
                    }
                    break;
            }
            return froze;
        }

        // State after t seconds of stepping.
        public CartSim After(float t, float dt)
        {
            // CartSim is a struct, so this is a copy and the prediction never moves the live cart.
            CartSim sim = this;
            // The last step is shortened to the time that remains, so t does not need to be a
            // multiple of dt. t <= 0 returns an unchanged copy.
            while (t > 1e-5f)
            {
                float step = Mathf.Min(dt, t);
                sim.Step(step);
                t -= step;
            }
            return sim;
        }

        // Stepping, then real braking at brakeIn seconds (brakeIn = -1
        // : no brake). Simulated rather than solved.
        public CartSim AfterBraking(float t, float dt, float brakeIn)
        {
            // A brake time that is negative, or later than the horizon, is treated as no brake at
            // all.
            if (brakeIn < 0f || brakeIn > t) return After(t, dt);
            CartSim sim = After(brakeIn, dt);
            // StartBrake can return false when the cart is not cruising by then, for example when
            // it is fetching. In that case the prediction just keeps stepping in its current mode.
            sim.StartBrake();
            return sim.After(t - brakeIn, dt);
        }

        public CartSim Steps(int n, float dt)
        {
            CartSim sim = this;
            for (int i = 0; i < n; i++) sim.Step(dt);
            return sim;
        }

        // Ring position behind the cart.
        public float Behind(float back) { return RailLine.Wrap(S - Dir * back); }
        // Ring position ahead of the cart.
        public float AheadOf(float ahead) { return RailLine.Wrap(S + Dir * ahead); }
    }

    // Landing: the side of the rail line the boss comes down on is
    // decided by the hero's position relative to the track, with a
    // small heading nudge. Near the line the side is undecided, so
    // it falls back to the side with more room.
    internal static class Landing
    {
        public static Vector2 Predict(float sBlast, int dir, Vector2 hero)
        {
            Vector2 outward;
            Vector2 point = RailLine.At(sBlast, out outward);
            Vector2 tangent = new Vector2(-outward.y, outward.x);

            // which side of the line the hero walks
            float side = Vector2.Dot(tangent, hero - point);
            float pick;
            // Within 6 units of the line the sign of side is unreliable, so the hero's side alone
            // is not trusted and the roomier side is used instead.
            if (Mathf.Abs(side) < Tuning.LandTieBand)
            {
                // hero near the line: take the roomier side
                pick = ArenaPoly.EdgeDist(point + tangent * Tuning.LandAcross)
                     >= ArenaPoly.EdgeDist(point - tangent * Tuning.LandAcross) ? 1f : -1f;
            }
            else
            {
                pick = side > 0f ? 1f : -1f;
            }
            // The candidate point is 34 units to the chosen side and 10 units along the travel
            // direction. ClampToward then pulls it back toward the rail point with a margin of 16.
            return ArenaPoly.ClampToward(
                point + tangent * (pick * Tuning.LandAcross) + outward * (dir * Tuning.LandAlong), point, Tuning.LandInset);
        }
    }

    // ----------------------------------------------------------
    // The two body forms: same rig, swapped collider, hit zone
    // and clips.
    // ----------------------------------------------------------
    internal static class Forms
    {
        public static readonly Vector3 SeatedCentre = new Vector3(0f, 6f, 0f);
        public static readonly Vector3 SeatedHitZone = new Vector3(50.0f, 50.0f, 64.0f);
        public static readonly Vector3 SeatedHitPos = new Vector3(0f, 25f, -8f);
        public static readonly Vector3 FootCentre = new Vector3(0f, 6f, 0f);
        public static readonly Vector3 FootHitZone = new Vector3(22f, 34f, 64f);
        public static readonly Vector3 FootHitPos = new Vector3(0f, 17f, -8f);
        public const float SeatedRadius = 8f, SeatedHeight = 40f;
        public const float FootRadius = 7f, FootHeight = 14f;

        public static void Seated(KitBody body)
        {
            Apply(body, 15, SeatedRadius, SeatedHeight,
                  SeatedCentre, SeatedHitZone, SeatedHitPos);
            SetIdleRun(body, Templates.Body["GrukkSeatRoll"], Templates.Body["GrukkSeatRoll"]);
            body.HoldVulnerable = false;
        }

        public static void OnFoot(KitBody body)
        {
            Apply(body, 16, FootRadius, FootHeight,
                  FootCentre, FootHitZone, FootHitPos);
            SetIdleRun(body, Templates.Body["GrukkIdle"], Templates.Body["GrukkWaddle"]);
            body.HoldVulnerable = true;
        }

        static void Apply(KitBody body, int layer, float radius, float height,
                          Vector3 centre, Vector3 hitScale, Vector3 hitPos)
        {
            if (body == null || body.Player == null) return;
            try
            {
                body.gameObject.layer = layer;
                // The rig's remembered layer is kept equal to the new layer, so that anything
                // restoring it does not revert the form.
                Util.Set(body.Player, "m_originalLayer", layer);
                CapsuleCollider cap = body.GetComponent<CapsuleCollider>();
                if (cap != null)
                {
                    // Direction 0 lays the capsule along the local X axis.
                    cap.direction = 0;
                    cap.radius = radius;
                    cap.height = height;
                    cap.center = centre;
                }
                Transform hz = body.transform.Find("HitZone");
                if (hz != null) { hz.localScale = hitScale; hz.localPosition = hitPos; }
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("grukk form", e); }
        }

        // The form clips are injected as the player rig's idle and
        // run clips, and the matching one is played at once.
        public static void SetIdleRun(KitBody body, exSpriteAnimClip idle, exSpriteAnimClip run)
        {
            if (body == null || body.Player == null) return;
            try
            {
                Util.Set(body.Player, "m_animationIdle", idle);
                Util.Set(body.Player, "m_animationRun", run);
                exSpriteAnimation a = body.Anim;
                if (a != null)
                {
                    // The clips are added to the animation component only when absent, so repeated
                    // form swaps never register a duplicate.
                    if (a.GetAnimation(idle.name) == null) a.AddAnimation(idle);
                    if (a.GetAnimation(run.name) == null) a.AddAnimation(run);
                    Player.ePlayerState st = body.Player.GetState();
                    exSpriteAnimClip want =
                        st == Player.ePlayerState.Running ? run :
                        st == Player.ePlayerState.Idle ? idle : null;
                    if (want != null && !a.IsPlaying(want.name)) a.Play(want);
                }
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("grukk idle run", e); }
        }
    }

    // ----------------------------------------------------------
    // Owned effect spawning, lifetime and despawn.
    // ----------------------------------------------------------
    internal static class Fx
    {
        // Spawned with the owner stamped as the spawner.
        public static GameObject SpawnOwned(GameObject template, Vector3 world,
                                            float angleDeg, GameObject owner,
                                            float scale = 1f, Transform parent = null)
        {
            if (template == null) return null;
            try
            {
                GameObject go = ExtentionsMethodsPool.SpawnBegin(
                    template, new Vector3(world.x, world.y, 0f),
                    Quaternion.Euler(0f, 0f, angleDeg));
                if (go == null) return null;
                // Scale is set only when it differs from 1, leaving the template's own scale
                // untouched otherwise. Z keeps a scale of 1.
                if (!Mathf.Approximately(scale, 1f))
                    go.transform.localScale = new Vector3(scale, scale, 1f);
                // worldPositionStays is true, so parenting keeps the spawn position and angle just
                // set.
                if (parent != null) go.transform.SetParent(parent, true);
                // The spawner is stamped between SpawnBegin and SpawnFinalize, so that receivers
                // already know the owner by the time the object finishes spawning.
                go.SendMessage(Constants.MSG_SETSPAWNER, new DamageSource(
                    go, owner, null, -1, -1, null, false),
                    SendMessageOptions.DontRequireReceiver);
                ExtentionsMethodsPool.SpawnFinalize(go);
                return go;
            }
            catch (Exception e)
            {
                Plugin.Ctx.Log.WarnOnce("spawn " + template.name, e);
                return null;
            }
        }

        // The effect is destroyed after the given seconds rather
        // than at the end of its clip.
        public static void SetLife(GameObject go, float seconds)
        {
            if (go == null) return;
            try
            {
                Effect fx = go.GetComponent<Effect>();
                if (fx != null)
                {
                    Util.Set(fx, "m_destroyAfterTime", seconds);
                    // With the end-of-animation destroy disabled, the timer alone decides the
                    // lifetime, including for looping clips.
                    Util.Set(fx, "m_destroyOnAnimEnd", false);
                }
            }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("fx life", e); }
        }

        // Red danger circle
        public static void Avoid(Room room, Vector2 local, float seconds, GameObject owner)
        {
            if (Templates.Avoid == null || room == null) return;
            // The lifetime is floored at 0.05 s so that a zero or negative duration still shows
            // briefly instead of handing a non-positive life to the effect.
            SetLife(SpawnOwned(Templates.Avoid, KitRoom.World(room, local), 0f, owner), Mathf.Max(0.05f, seconds));
        }

        public static void Despawn(GameObject go)
        {
            if (go == null) return;
            try { ExtentionsMethodsPool.Despawn(go); }
            catch (Exception e) { Plugin.Ctx.Log.WarnOnce("despawn " + go.name, e); }
        }
    }

    // The boss's own brain: the KitBrain behaviour as is.
    public sealed class GrukkBrain : KitBrain
    {
    }

    // Receives the body clips' animation events and forwards them
    // to the boss.
    internal sealed class GrukkBodyEvents : MonoBehaviour
    {
        public GrukkBoss Boss;
        void EvLob() { if (Boss != null) Boss.OnEvLob(); }
        void EvSwat() { if (Boss != null) Boss.OnEvSwat(); }
        void EvSlap() { if (Boss != null) Boss.OnEvSlap(); }
        void EvThrowCrown() { if (Boss != null) Boss.OnEvThrow(true); }
        void EvThrowScepter() { if (Boss != null) Boss.OnEvThrow(false); }
    }
}
