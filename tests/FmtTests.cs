using LorbeMex;
using Xunit;

namespace LorbeMex.Tests
{
    // The install screen's progress texts, with the examples from their comments.
    public class FmtTests
    {
        [Fact]
        public void SizeSpeedAndEtaTexts()
        {
            Assert.Equal("1,5 GB", Fmt.Size(1610612736));
            Assert.Equal("300 MB", Fmt.Size(300L << 20));
            Assert.Equal("2 KB", Fmt.Size(2048));
            Assert.Equal("512 B", Fmt.Size(512));
            Assert.Equal("1,5 MB/s", Fmt.Speed(1572864));
            Assert.Equal("200 KB/s", Fmt.Speed(200 * 1024));
            Assert.Equal("menos de 1 min", Fmt.Eta(59));
            Assert.Equal("~2 min", Fmt.Eta(90));
            Assert.Equal("~1,5 h", Fmt.Eta(5400));
        }

        [Fact]
        public void TransferShowsEtaOnlyWhileBytesRemainAtAKnownSpeed()
        {
            Assert.Equal("1 MB de 4 MB · 1,0 MB/s · menos de 1 min", Fmt.Transfer(1 << 20, 4 << 20, 1 << 20));
            Assert.Equal("4 MB de 4 MB · 1,0 MB/s", Fmt.Transfer(4 << 20, 4 << 20, 1 << 20));
            Assert.Equal("1 MB de 4 MB", Fmt.Transfer(1 << 20, 4 << 20, 0));
            Assert.Equal("1 MB", Fmt.Transfer(1 << 20, 0, 0));
        }

        [Fact]
        public void SpeedMeterSmoothsOverTheLastThreeSeconds()
        {
            SpeedMeter m = new SpeedMeter();
            Assert.Equal(0, m.Add(0, 0));
            Assert.Equal(0, m.Add(0.1, 1 << 20));
            Assert.Equal(2 << 20, m.Add(3, 6 << 20));
            // Samples older than 3 s drop out: the span is now 3 s..7 s.
            Assert.Equal(512 * 1024, m.Add(7, 8 << 20));
        }
    }
}
