/*
 * Checks the trial clock and key handling of License against the config kept by Store. Each test
 * loads or plants a config before License.Init, which reads it. The shared "Global state"
 * collection makes xUnit run these classes one after another, since they all change the same
 * static Store and License state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MultiDock;
using Xunit;

namespace MultiDock.Tests
{
    [Collection("Global state")]
    public class LicenseTests : Sandbox
    {
        static long DaysAgo(double days)
        {
            // Ticks of a UTC time that many days back; a negative count gives a time in the
            // future.
            return DateTime.UtcNow.AddDays(-days).Ticks;
        }

        [Fact]
        public void FirstStartGivesAFullTrialAndRemembersIt()
        {
            Store.Load();
            License.Init();

            Assert.Equal(License.TrialDays, License.TrialLeft);
            Assert.True(License.Pro);
            // During the trial Pro is true even though there is neither an expired trial nor a
            // valid key.
            Assert.False(License.TrialOver || License.Valid);
            // the date is saved, so the next start sees the same trial
            Store.Cfg = null;
            Store.Load();
            Assert.Equal(License.FirstRun.Ticks, Store.Cfg.FirstRunUtc);
        }

        /// <summary>
        /// Only whole days used count: 13.5 days ago counts as 13 and leaves 1 day, while 15 days
        /// leaves 0, ends Pro and makes TrialOver its opposite.
        /// </summary>
        [Theory]
        [InlineData(13.5, 1, true)]   // partial days do not count as used
        [InlineData(15, 0, false)]
        public void TrialCountsDownFromFirstRun(double daysAgo, int left, bool pro)
        {
            Store.Load();
            Store.Cfg.FirstRunUtc = DaysAgo(daysAgo);

            License.Init();

            Assert.Equal(left, License.TrialLeft);
            Assert.Equal(pro, License.Pro);
            Assert.Equal(!pro, License.TrialOver);
        }

        [Theory]
        [InlineData(10, null, 4)]  // config deleted: the registry still knows
        [InlineData(10, 2.0, 4)]   // config edited to a later date
        [InlineData(2, 10.0, 4)]   // config older than the registry
        public void EarlierClockWins(double firstDaysAgo, double? laterDaysAgo, int left)
        {
            Store.Load();
            Store.Cfg.FirstRunUtc = DaysAgo(firstDaysAgo);
            License.Init();

            if (laterDaysAgo == null)
            {
                // Removing the file and nulling Cfg makes Load build a fresh config, as on a new
                // install.
                File.Delete(Store.FilePath);
                Store.Cfg = null;
                Store.Load();
            }
            else
            {
                Store.Cfg.FirstRunUtc = DaysAgo(laterDaysAgo.Value);
            }
            License.Init();

            Assert.Equal(left, License.TrialLeft);
            Assert.Equal(License.FirstRun.Ticks, Store.Cfg.FirstRunUtc);
        }

        [Fact]
        public void FirstRunInTheFutureCountsFromNow()
        {
            // a clock set forward must not stretch the trial
            Store.Load();
            // Minus 30 days puts the first run 30 days ahead of now.
            Store.Cfg.FirstRunUtc = DaysAgo(-30);

            License.Init();

            Assert.Equal(License.TrialDays, License.TrialLeft);
            Assert.True(Store.Cfg.FirstRunUtc <= DateTime.UtcNow.Ticks);
        }

        static string B64(byte[] b)
        {
            // The base64url form: '+' becomes '-', '/' becomes '_' and trailing '=' padding is
            // dropped.
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static IEnumerable<object[]> BadKeys()
        {
            string payload = B64(Encoding.UTF8.GetBytes("Tester|0"));
            var sig = new byte[256];
            // A fixed seed gives the same 256 random bytes on every run, so the wrong-signature
            // case is repeatable.
            new Random(7).NextBytes(sig);
            yield return new object[] { "" };
            yield return new object[] { payload };                       // no dot
            yield return new object[] { "Te$t*|0." + B64(sig) };         // not base64
            yield return new object[] { payload + "." + B64(sig) };      // well formed, wrong signature
        }

        [Theory]
        [MemberData(nameof(BadKeys))]
        public void BadKeyIsRefused(string key)
        {
            Store.Load();
            License.Init();

            string owner;
            Assert.False(License.Apply(key, out owner));
            Assert.Equal("", owner);
            Assert.False(License.Valid);
            // A refused key is never written to the config.
            Assert.True(string.IsNullOrEmpty(Store.Cfg.LicenseKey));

            // a bad key planted in the config is refused on start as well
            Store.Cfg.LicenseKey = key;
            License.Init();
            Assert.False(License.Valid);
            Assert.Equal("", License.Owner);
        }
    }
}
