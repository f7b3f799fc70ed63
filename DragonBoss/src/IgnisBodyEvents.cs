/*
 * Relays each AnimIgnisWash call to the handler stored in Wash, if there is one. An exception the
 * handler throws goes to Plugin.Ctx.Log.WarnOnce instead of escaping.
 */
using System;
using UnityEngine;

namespace DragonBoss
{
    internal sealed class IgnisBodyEvents : MonoBehaviour
    {
        public Action Wash;
        private void AnimIgnisWash()
        {
            // Copying the delegate to a local means the null check and the call both see the same
            // handler.
            Action wash = this.Wash;
            if (wash != null)
            {
                try
                {
                    wash();
                }
                catch (Exception exc)
                {
                    if (!(Plugin.Ctx == null))
                    {
                        Plugin.Ctx.Log.WarnOnce("wash event", exc);
                    }
                }
            }
        }
    }
}
