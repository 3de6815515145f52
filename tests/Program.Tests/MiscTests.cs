/*
 * Checks the Misc.Misc formatting helpers for sizes and durations, and the device name returned
 * for a path without a drive.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace StickCloud.Tests
{
    public class MiscTests
    {
        public MiscTests()
        {
            // xUnit runs this constructor before each test, so "." is always the decimal separator
            // that expected strings such as "1.5MB" assume.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void SizesUseDecimalUnits()
        {
            Assert.Equal("999B", Misc.Misc.SizeToString(999, 2));
            // Units step by 1000, not 1024, and a whole value is shown without decimals.
            Assert.Equal("1KB", Misc.Misc.SizeToString(1000, 2));
            // 1536000 / 1000000 = 1.536, which rounds to 1.5 with one digit.
            Assert.Equal("1.5MB", Misc.Misc.SizeToString(1536000, 1));
            Assert.Equal("2.35GB", Misc.Misc.SizeToString(2345678901, 2));
            Assert.Equal("1PB", Misc.Misc.SizeToString(1000000000000000, 2));
        }

        [Fact]
        public void DurationsShowMinutesSecondsAndMilliseconds()
        {
            Assert.Equal("999ms", Misc.Misc.DurationToString(999, "ms", "s", "min"));
            Assert.Equal("1s 0ms", Misc.Misc.DurationToString(1000, "ms", "s", "min"));
            Assert.Equal("1min 0s 0ms", Misc.Misc.DurationToString(60000, "ms", "s", "min"));
            // 125500 ms splits into 2 min, 5 s and 500 ms; as the earlier cases show, zero parts
            // below the largest unit are still written.
            Assert.Equal("2min 5s 500ms", Misc.Misc.DurationToString(125500, "ms", "s", "min"));
        }

        [Fact]
        public void APathWithoutADriveHasAnUnknownDevice()
        {
            Assert.Equal("Unknown", Misc.Misc.GetDeviceName("folder"));
        }
    }
}
