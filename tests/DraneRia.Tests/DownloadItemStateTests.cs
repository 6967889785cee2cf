/*
 * Checks how DownloadItemState derives Percentage from ContentSize and DownloadedBytes, and when
 * it raises PropertyChanged for DownloadedBytes.
 */
using System.Collections.Generic;
using DraneRia.Data;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadItemStateTests
    {
        [Fact]
        public void PercentageCoversEmptyUnknownAndPartialSizes()
        {
            var state = new DownloadItemState();
            // With nothing set, Percentage is 100.
            Assert.Equal(100, state.Percentage);
            state.ContentSize = -1;
            state.DownloadedBytes = 10;
            // A negative ContentSize means the size is unknown, so Percentage is 0 even though 10
            // bytes have arrived.
            Assert.Equal(0, state.Percentage);
            state.ContentSize = 2048;
            state.DownloadedBytes = 512;
            // 512 of 2048 bytes gives 25.
            Assert.Equal(25, state.Percentage);
        }

        [Fact]
        public void DownloadedBytesIsAnnouncedOnlyPastATenthOfAPercentOrAtTheSize()
        {
            var state = new DownloadItemState { ContentSize = 10000 };
            var announced = new List<long>();
            state.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "DownloadedBytes")
                    announced.Add(state.DownloadedBytes);
            };

            // A tenth of a percent of 10000 is 10 bytes. So 5 is not announced, 11 is, and 20 is
            // only 9 bytes past 11 and is not. 10000 is announced because it equals ContentSize.
            foreach (var bytes in new long[] { 5, 11, 20, 10000 })
                state.DownloadedBytes = bytes;

            Assert.Equal(new long[] { 11, 10000 }, announced);
        }
    }
}
