using System;
using BossKit;
using UnityEngine;

namespace WizardBoss
{
    // owns the incoming-damage filter and clears it the moment the boss
    // leaves the scene. the game can dispose the health beneath a boss
    // without calling OnDestroy (a level transition lets the gameObject be
    // disposed from within the scene list), and a filter left attached to a
    // handed-back health fires - and throws - the next time enemy health
    // code runs; the guard keeps the filter alive exactly as long as this
    // component is.
    internal sealed class VaelFilterGuard : MonoBehaviour
    {
        /// <summary>
        /// Set from outside after the filter is attached; until then it stays null.
        /// </summary>
        internal Health Health;

        void OnDestroy()
        {
            try
            {
                // The null check covers a guard destroyed before Health was set; nothing is
                // attached to clear then.
                if (Health != null)
                {
                    // Cleared here so no filter stays on a health the boss no longer owns.
                    KitHealth.ClearFilter(Health);
                }
            }
            catch (Exception e)
            {
                Kit.Log.WarnOnce("vael filter guard", e);
            }
        }
    }
}
