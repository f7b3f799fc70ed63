/*
 * Wraps one rune circle's floor decal: the constructor places a single sprite at the circle's
 * world position, and SetState records the new state and switches the decal between static dark or
 * broken frames and the kindle, lit and shatter animations. Broken treats both Shatter and Broken
 * as broken.
 */
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    // One of the runes Vael may kindle.
    internal sealed class RuneCircle
    {
        /// <summary>
        /// Behind the rim segments at 98.9, so the decal draws underneath the rim.
        /// </summary>
        public const float DecalZ = 99f;

        public readonly int Index;
        public readonly Vector2 Local;
        public CircleState State { get; private set; }
        /// <summary>
        /// Starts at -1; nothing in this class changes it.
        /// </summary>
        public int BrokenOrder = -1;

        readonly exSprite m_decal;
        readonly exSpriteAnimation m_anim;

        public RuneCircle(int index, Room room, Vector2 local)
        {
            Index = index;
            Local = local;

            Vector3 p = KitRoom.World(room, local);
            m_decal = KitArt.CreateSprite(room.transform, EnvArt.Env, "VaelCircle_dark", 0, p,
                exPlane.Anchor.MidCenter, false, 0f);
            SetZ(m_decal, DecalZ);
            // Registers the three clips that SetState plays for Kindling, Lit and Shatter.
            m_anim = KitArt.Animate(m_decal, new exSpriteAnimClip[] { EnvArt.CircleKindle, EnvArt.CircleLit, EnvArt.CircleShatter });

            State = CircleState.Dark;
        }

        /// <summary>
        /// Changes only z, keeping x and y.
        /// </summary>
        public static void SetZ(exSprite s, float z)
        {
            Vector3 p = s.transform.position;
            s.transform.position = new Vector3(p.x, p.y, z);
        }

        public void SetState(CircleState s)
        {
            // State is stored before the art changes, so it updates even when the switch below
            // throws.
            State = s;
            try
            {
                switch (s)
                {
                    case CircleState.Dark:
                        m_anim.Stop();
                        m_decal.SetSprite(EnvArt.Env.Atlas,
                            EnvArt.EnvFrame("VaelCircle_dark", 0));
                        break;
                    case CircleState.Kindling: m_anim.Play(EnvArt.CircleKindle); break;
                    case CircleState.Lit:      m_anim.Play(EnvArt.CircleLit); break;
                    case CircleState.Shatter:  m_anim.Play(EnvArt.CircleShatter); break;
                    case CircleState.Broken:
                        m_anim.Stop();
                        m_decal.SetSprite(EnvArt.Env.Atlas,
                            EnvArt.EnvFrame("VaelCircle_broken", 0));
                        break;
                }
            }
            catch (System.Exception e)
            {
                // A failure changes only the art; it is logged once under this key rather than
                // raised to the caller.
                Kit.Log.WarnOnce("vael circle state", e);
            }
        }

        /// <summary>
        /// A circle still playing its shatter animation already counts as broken.
        /// </summary>
        public bool Broken { get { return State == CircleState.Broken || State == CircleState.Shatter; } }
    }
}
