using System.IO;
using System.Linq;
using DraneRia.Core;
using DraneRia.Data;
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
                item.Download();
                Assert.Equal(DownloadState.Finished, item.State.State);

                var asyncItem = new DownloadItem(new DownloadItemData(url, folder.Path, "async.bin"));
                var stopped = false;
                asyncItem.Stopped += (s, e) => stopped = true;
                asyncItem.DownloadAsync();
                Wait.Until(() => stopped);
                Assert.Equal(DownloadState.Finished, asyncItem.State.State);

                Assert.Equal(new[] { "async.bin", "sync.bin" }, folder.FileNames);
                Assert.Equal(content, File.ReadAllBytes(folder["sync.bin"]));
                Assert.Equal(content, File.ReadAllBytes(folder["async.bin"]));
                Assert.Equal(new[] { "HEAD /file.bin ", "GET /file.bin bytes=0-" }, server.Requests.Take(2));
            }
        }
    }
}
