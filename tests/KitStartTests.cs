using Xunit;

namespace Tests
{
    public class KitStartTests
    {
        [Fact]
        public void KitStartsFromTheHostWithItsPatchesAndSharedParts()
        {
            string log = new HostRun(new[] { "BossKit" }).Run(5f).Log;
            Assert.Contains("CrawlBossKit 1.0.0 loaded (kit API 1)", log);
            Assert.Contains("Shared boss parts built (boss bar ready)", log);
            Assert.DoesNotContain("could not apply its patches", log);
        }
    }
}
