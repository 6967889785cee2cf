/*
 * Checks the two managers. DownloadManager runs all its items at once and raises Stopped for each
 * item and for itself, and its State follows the lowest item state. DownloadManagerSequential
 * starts each item only after the previous one has finished.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using DraneRia.Core;
using DraneRia.Data;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadManagerTests
    {
        [Fact]
        public void ParallelManagerDownloadsAllItemsAtOnceAndReportsItsOwnStop()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(300000);
                var url = server.Add("file.bin", content);
                var manager = new DownloadManager();
                manager.Add(url, folder.Path, "a.bin");
                manager.Add(url, folder.Path, "b.bin");
                var senders = new ConcurrentQueue<IDownloadItem>();
                // The sender tells whether a Stopped came from an item or from the manager itself.
                manager.Stopped += (s, e) => senders.Enqueue(s);

                server.Gate.Reset();
                manager.DownloadAsync();
                // With every GET held at half by the gate, both items hold bytes at the same
                // moment, which is possible only if they run in parallel.
                Wait.Until(() => manager.DownloadItems.All(p => p.State.DownloadedBytes > 0));
                Assert.Equal(DownloadState.Downloading, manager.State.State);
                server.Gate.Set();
                // The wait ends only when both items and the manager itself have reported Stopped.
                Wait.Until(() => manager.DownloadItems.All(senders.Contains) && senders.Contains(manager));

                Assert.Equal(DownloadState.Finished, manager.State.State);
                Assert.Equal(content, File.ReadAllBytes(folder["a.bin"]));
                Assert.Equal(content, File.ReadAllBytes(folder["b.bin"]));
                // The lowest state of the items counts.
                var fresh = new DownloadItem(new DownloadItemData(url, folder.Path, "c.bin"));
                // A Finished item beside a fresh BeforeStart item gives BeforeStart.
                Assert.Equal(DownloadState.BeforeStart, new DownloadManager(manager.DownloadItems[0], fresh).State.State);
            }
        }

        [Fact]
        public void SequentialManagerStartsEachItemAfterThePreviousOneEnded()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(300000);
                var url = server.Add("file.bin", content);
                var manager = new DownloadManagerSequential();
                manager.Add(url, folder.Path, "first.bin");
                manager.Add(url, folder.Path, "second.bin");
                IDownloadItem first = manager.DownloadItems[0], second = manager.DownloadItems[1];
                var firstStateAtSecondStart = DownloadState.BeforeStart;
                // Records the first item's state at the moment the second item enters Connecting.
                second.State.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "State" && second.State.State == DownloadState.Connecting)
                        firstStateAtSecondStart = first.State.State;
                };
                var senders = new ConcurrentQueue<IDownloadItem>();
                manager.Stopped += (s, e) => senders.Enqueue(s);

                manager.DownloadAsync();
                // The wait is on the items' own Stopped events, as the manager forwards them.
                Wait.Until(() => senders.Contains(first) && senders.Contains(second));

                // Finished here means the second item began only after the first one had ended.
                Assert.Equal(DownloadState.Finished, firstStateAtSecondStart);
                Assert.Equal(DownloadState.Finished, manager.State.State);
                Assert.Equal(content, File.ReadAllBytes(folder["first.bin"]));
                Assert.Equal(content, File.ReadAllBytes(folder["second.bin"]));
            }
        }
    }
}
