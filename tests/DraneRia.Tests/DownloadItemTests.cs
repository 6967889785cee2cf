/*
 * Drives DownloadItem against the in-process TestServer and a temporary folder. It checks
 * synchronous and asynchronous downloads, skipping or refetching on repeat, renaming by
 * Content-Disposition, error and not-found endings, and stopping, resuming and resetting. The
 * server's Requests log shows which HTTP requests the item sent, and its Gate holds a GET halfway
 * so a stop can land mid-body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core;
using DraneRia.Data;
using DraneRia.ProtocolHandler;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadItemTests
    {
        [Fact]
        public void DownloadAndDownloadAsyncWriteTheServedBytesThroughAPartFile()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(300000);
                var url = server.Add("file.bin", content);

                var item = new DownloadItem(new DownloadItemData(url, folder.Path, "sync.bin"));
                // Download blocks until the item has ended, so its state can be checked right
                // away.
                item.Download();
                Assert.Equal(DownloadState.Finished, item.State.State);

                var asyncItem = new DownloadItem(new DownloadItemData(url, folder.Path, "async.bin"));
                var stopped = false;
                asyncItem.Stopped += (s, e) => stopped = true;
                // DownloadAsync returns at once; the Stopped event is the signal that the download
                // has ended.
                asyncItem.DownloadAsync();
                Wait.Until(() => stopped);
                Assert.Equal(DownloadState.Finished, asyncItem.State.State);

                // Only the final names remain, so each ".part" file has been renamed.
                Assert.Equal(new[] { "async.bin", "sync.bin" }, folder.FileNames);
                Assert.Equal(content, File.ReadAllBytes(folder["sync.bin"]));
                Assert.Equal(content, File.ReadAllBytes(folder["async.bin"]));
                // A log entry ends in a space when no Range header was sent, so the item first
                // sends a HEAD without a range and then a GET from byte 0.
                Assert.Equal(new[] { "HEAD /file.bin ", "GET /file.bin bytes=0-" }, server.Requests.Take(2));
            }
        }

        [Fact]
        public void RepeatedDownloadKeepsAFinishedFileAndFetchesAChangedOneWhole()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var url = server.Add("file.bin", TestServer.RandomBytes(1000));
                // No file name is given, so the name comes from the URL: "file.bin".
                var item = new DownloadItem(new DownloadItemData(url, folder.Path));
                item.Download();
                item.Download();
                Assert.Equal(DownloadState.Finished, item.State.State);
                // The second Download on a finished, unchanged file sends no further GET.
                Assert.Equal(1, server.Requests.Count(p => p.StartsWith("GET")));

                server.Add("file.bin", TestServer.RandomBytes(2000));
                // The content now has a different length, and answers no longer offer ranges.
                server.OnRespond = r => r.Headers.Remove("Accept-Ranges");
                item.Download();
                Assert.Equal(DownloadState.Finished, item.State.State);
                // The last request carries no Range header, so the changed file is fetched from
                // the start rather than resumed.
                Assert.Equal("GET /file.bin ", server.Requests.Last());
                Assert.Equal(server.Files["file.bin"], File.ReadAllBytes(folder["file.bin"]));
            }
        }

        [Fact]
        public void ContentDispositionFileNameRenamesAnItemCreatedWithoutAName()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(1000);
                // Every answer, the HEAD included, names "named.bin".
                server.OnRespond = r => r.AddHeader("Content-Disposition", "attachment; filename=\"named.bin\"");

                var item = new DownloadItem(new DownloadItemData(server.Add("auto.bin", content), folder.Path));
                // Before any request, the name is taken from the URL path.
                Assert.Equal("auto.bin", item.DownloadData.FileName);
                item.Download();

                Assert.Equal(DownloadState.Finished, item.State.State);
                Assert.Equal(folder["named.bin"], item.DownloadData.FileDestination);
                // The file ends up only under the server's name; nothing is left under "auto.bin".
                Assert.Equal(new[] { "named.bin" }, folder.FileNames);
                Assert.Equal(content, File.ReadAllBytes(folder["named.bin"]));
            }
        }

        [Fact]
        public void NotFoundEndsInErrorAfterMaxErrorsTriesGivingBackItsConnectionsAndAnHtmlAnswerInNotFound()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var servicePoint = ServicePointManager.FindServicePoint(new Uri(server.Url));
                // The limit is set here so the later assertion can show that the failed item
                // leaves it as it found it.
                servicePoint.ConnectionLimit = 10;
                var missing = new DownloadItem(new DownloadItemData(new Uri(server.Url + "missing.bin"), folder.Path));
                missing.Download();
                Assert.Equal(DownloadState.Error, missing.State.State);
                // Each try sends a HEAD, and every one gets 404, so the HEAD count equals
                // MaxErrors.
                Assert.Equal(HttpHandlerSettings.Instance.MaxErrors, server.Requests.Count(p => p.StartsWith("HEAD /missing.bin")));
                Assert.Equal(10, servicePoint.ConnectionLimit);

                // All later answers claim to be HTML, so a file that does exist is treated as not
                // found.
                server.OnRespond = r => r.ContentType = "text/html";
                var page = new DownloadItem(new DownloadItemData(server.Add("page.bin", TestServer.RandomBytes(1000)), folder.Path));
                page.Download();
                Assert.Equal(DownloadState.NotFound, page.State.State);

                // Neither failed download wrote any bytes to a file it left behind.
                Assert.All(folder.FileNames, name => Assert.Equal(0, new FileInfo(folder[name]).Length));
            }
        }

        [Fact]
        public void StoppedDownloadResumesToTheRightBytesAndResetEmptiesTheFile()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var content = TestServer.RandomBytes(400000);
                var item = new DownloadItem(new DownloadItemData(server.Add("slow.bin", content), folder.Path));
                var stops = 0;
                item.Stopped += (s, e) => Interlocked.Increment(ref stops);
                // With the gate reset, the GET sends half of the body and then holds.
                server.Gate.Reset();
                item.DownloadAsync();
                Wait.Until(() => item.State.DownloadedBytes > 0);

                // Reset is refused while the download is still running.
                Assert.Throws<InvalidOperationException>(() => item.ResetStoppedDownload());
                // The rest of the body is sent only once the stop is requested.
                Task.Run(() =>
                {
                    // The gate opens only once cancellation has been requested, so the stop lands
                    // partway through the body.
                    Wait.Until(() => item.CancellationTokenSource.IsCancellationRequested);
                    server.Gate.Set();
                });
                // StopAndWait takes its timeout in milliseconds, here two minutes.
                item.StopAndWait((int)TimeSpan.FromMinutes(2).TotalMilliseconds);
                Assert.Equal(DownloadState.Stopped, item.State.State);
                var stoppedAt = item.State.DownloadedBytes;
                // The stop left the file short of the full 400000 bytes.
                Assert.NotEqual(content.Length, stoppedAt);

                // The first Stopped has to arrive before the restart, so that a count of 2 can
                // only come from the resumed run.
                Wait.Until(() => stops == 1);
                item.DownloadAsync();
                Wait.Until(() => stops == 2);
                Assert.Equal(DownloadState.Finished, item.State.State);
                // The resume asks for a range starting at exactly the byte count reached at the
                // stop.
                Assert.Equal("GET /slow.bin bytes=" + stoppedAt + "-", server.Requests.Last());
                Assert.Equal(content, File.ReadAllBytes(folder["slow.bin"]));

                // On a finished item, reset empties both the byte count and the file on disk.
                item.ResetStoppedDownload();
                Assert.Equal(0, item.State.DownloadedBytes);
                Assert.Equal(0, new FileInfo(folder["slow.bin"]).Length);
            }
        }
    }
}
