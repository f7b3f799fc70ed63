/*
 * Checks which registrations Kit.Register refuses, reading the reason from the returned context's
 * Failure, and that it takes the first sound one. Three empty plugin classes on one GameObject
 * give three distinct GUIDs, so a clash can be pinned on the same plugin, the template name or the
 * display name. A fresh game root at the start and a reset at both ends keep registrations from
 * reaching other tests.
 */
using System;
using System.IO;
using BepInEx;
using BossKit;
using UnityEngine;
using Xunit;

namespace Tests
{
    [BepInPlugin("test.register.first", "RegisterFirst", "1.0.0")]
    public class FirstPlugin : BaseUnityPlugin
    {
    }

    [BepInPlugin("test.register.second", "RegisterSecond", "1.0.0")]
    public class SecondPlugin : BaseUnityPlugin
    {
    }

    [BepInPlugin("test.register.third", "RegisterThird", "1.0.0")]
    public class ThirdPlugin : BaseUnityPlugin
    {
    }

    public class RegisterTests
    {
        private static BossInfo Info(string template, string display)
        {
            // Build returns null, which is enough here: the test only registers and never builds,
            // so all it needs is a delegate that is not null.
            return new BossInfo { TemplateName = template, DisplayName = display, Build = ctx => null };
        }

        private static string Refusal(BaseUnityPlugin plugin, BossInfo info)
        {
            // Failure is null when the kit takes the registration, as the first sound one below
            // shows.
            BossContext ctx = Kit.Register(plugin, info);
            return ctx.Failure;
        }

        [Fact]
        public void RegisterRefusesWhatCouldNeverBeBuiltOrFound()
        {
            Engine.Reset();
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "crawl-register-" + Guid.NewGuid().ToString("N")));
            var holder = new GameObject("plugins");
            var first = holder.AddComponent<FirstPlugin>();
            var second = holder.AddComponent<SecondPlugin>();
            var third = holder.AddComponent<ThirdPlugin>();

            // Each of these differs from a sound registration in one field, so each message pins
            // one check; none is taken, since RegA is still free afterwards.
            Assert.Equal("no plugin", Refusal(null, Info("RegA", "Reg A")));
            Assert.Equal("no BossInfo", Refusal(first, null));
            BossInfo otherApi = Info("RegA", "Reg A");
            otherApi.KitApi = 2;
            Assert.Equal("built for kit API 2, this kit is API 1", Refusal(first, otherApi));
            Assert.Equal("TemplateName is empty or has spaces at an end", Refusal(first, Info("", "Reg A")));
            Assert.Equal("TemplateName is empty or has spaces at an end", Refusal(first, Info(" RegA", "Reg A")));
            Assert.Equal("TemplateName must not end in (Clone)", Refusal(first, Info("RegA(Clone)", "Reg A")));
            Assert.Equal("DisplayName is empty", Refusal(first, Info("RegA", "")));
            BossInfo noBuild = Info("RegA", "Reg A");
            noBuild.Build = null;
            Assert.Equal("Build is null", Refusal(first, noBuild));

            // The first sound registration is taken; what clashes with it is refused.
            Assert.Null(Refusal(first, Info("RegA", "Reg A")));
            // Only the start is fixed; the message goes on past it.
            Assert.StartsWith("its plugin already registered RegA", Refusal(first, Info("RegB", "Reg B")));
            // Only the case differs from RegA, and the test expects it to clash anyway.
            Assert.Equal("TemplateName rega is already registered", Refusal(second, Info("rega", "Reg B")));
            Assert.Equal("DisplayName Reg A is already registered", Refusal(third, Info("RegC", "Reg A")));
            Engine.Reset();
        }
    }
}
