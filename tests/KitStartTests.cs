using Xunit;

namespace Tests
{
    public class KitStartTests
    {
        [Fact]
        public void KitStartsFromTheHostWithItsPatchesAndSharedParts()
        {
            using (var run = new HostRun(new[] { "BossKit" }))
            {
                Assert.True(run.RunUntil("Shared boss parts built (boss bar ready)", 20f), run.Log);
                Assert.Contains("CrawlBossKit 1.0.0 loaded (kit API 1)", run.Log);
                Assert.DoesNotContain("could not apply its patches", run.Log);
            }
        }
    }
}
