/*
 * Counts mote hits on the hero during the self-test and notes the first five with their damage. A
 * hit counts only when its source object's name starts with the mote template's name.
 */
using System;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    /// <summary>
    /// Self-test only: notes the first five mote contacts on the hero,
    /// with the damage each dealt.
    /// </summary>
    public sealed class VaelContactProbe : MonoBehaviour
    {
        int m_motes;

        void MsgOnAttackContact(DamageInfo damage)
        {
            if (m_motes >= 5 || !KitSelfTest.Active) return;
            try
            {
                if (damage == null || damage.m_source == null || damage.m_source.m_source == null ||
                    Templates.MoteFx == null) return;
                if (!damage.m_source.m_source.name.StartsWith(Templates.MoteFx.name, StringComparison.Ordinal))
                    return;
                Player hero = Util.Hero();
                if (hero == null || damage.m_victim != hero.gameObject) return;
                // Counted only after every check passes, so other contacts never use up the five.
                m_motes++;
                KitSelfTest.Note("mote contact " + m_motes + " (" + damage.m_amount.ToString("0.00") + " damage)");
            }
            catch (Exception e) { Kit.Log.WarnOnce("vael contact probe", e); }
        }
    }
}
