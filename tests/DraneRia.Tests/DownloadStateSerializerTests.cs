/*
 * Saves a manager holding a finished item and an unstarted playlist container to XML, then loads
 * it back. The test checks that the item keeps its state and destination and that the restored
 * container still downloads and joins its segments.
 */
using System;
using System.IO;
using System.Linq;
using DraneRia.ContainerParser;
using DraneRia.Core;
using DraneRia.Data;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadStateSerializerTests
    {
        [Fact]
        public void RestoredTreeKeepsItemStatesAndTheContainerCarriesOnToTheJoinedFile()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var item = new DownloadItem(new DownloadItemData(server.Add("file.bin", TestServer.RandomBytes(1000)), folder.Path));
                // The item is finished before saving, so its Finished state is what has to survive
                // the round trip.
                item.Download();
                var joined = DownloadContainerTests.ServePlaylist(server, "hls/list.m3u8");
                // The container is saved without ever having started.
                var container = new DownloadContainer(new M3U8Parser(), new Uri(server.Url + "hls/list.m3u8"), "video.ts", folder.Path);

                DownloadStateSerializer.Serialize(new DownloadManager(item, container), folder["save.xml"]);
                // Deserialize returns the base type, so the cast relies on the saved root being a
                // DownloadManager.
                var restored = (DownloadManager)DownloadStateSerializer.Deserialize(folder["save.xml"]);

                Assert.Equal(DownloadState.Finished, restored.DownloadItems[0].State.State);
                Assert.Equal(folder["file.bin"], restored.DownloadItems[0].DownloadData.FileDestination);
                // Children keep their order, so index 1 is the restored container.
                restored.DownloadItems[1].DownloadAsync();
                // The sorted listing shows no segment or part files left beside the joined output.
                Wait.Until(() => folder.FileNames.SequenceEqual(new[] { "file.bin", "save.xml", "video.ts" }));
                Assert.Equal(joined, File.ReadAllBytes(folder["video.ts"]));
            }
        }
    }
}
