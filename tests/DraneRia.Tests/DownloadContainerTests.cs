/*
 * Checks that a download container, given an M3U8 playlist URL, fetches every segment the playlist
 * lists and writes them joined into one named file. ServePlaylist is shared:
 * DownloadStateSerializerTests also calls it to serve the same playlist and to get the expected
 * bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DraneRia.ContainerParser;
using DraneRia.Core;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadContainerTests
    {
        /// <summary>
        /// Serves three segments and a playlist with titled #EXTINF lines that names the third by
        /// an absolute address; returns the segments joined in playlist order.
        /// </summary>
        internal static byte[] ServePlaylist(TestServer server, string playlistPath)
        {
            var segments = new[] { TestServer.RandomBytes(40000), TestServer.RandomBytes(50000), TestServer.RandomBytes(60000) };
            server.Add("hls/seg1.ts", segments[0]);
            server.Add("hls/seg2.ts", segments[1]);
            // The third segment sits outside the playlist's folder, so the playlist has to name it
            // by its full URL rather than by a relative name.
            var absolute = server.Add("other/seg3.ts", segments[2]);
            // The playlist mixes "\n" and "\r\n" line endings and has one #EXTINF with an empty
            // title, so the parser must cope with both.
            server.Add(playlistPath, Encoding.ASCII.GetBytes(
                "#EXTM3U\n#EXTINF:10.0,First part\nseg1.ts\n#EXTINF:10.0,Second part\r\nseg2.ts\r\n#EXTINF:5.0,\n" + absolute + "\n"));
            // SelectMany joins the three arrays in playlist order, giving 150000 bytes, which is
            // the exact content expected in the output file.
            return segments.SelectMany(p => p).ToArray();
        }

        [Fact]
        public void ContainerJoinsThePlaylistSegmentsInOrderAndDeletesTheParts()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                var joined = ServePlaylist(server, "hls/list.m3u8");

                var container = new DownloadContainer(new M3U8Parser(), new Uri(server.Url + "hls/list.m3u8"), "video.ts", folder.Path);
                // DownloadAsync returns at once, so the test polls the folder rather than waiting
                // on the call.
                container.DownloadAsync();

                // The condition holds only once video.ts is the sole file in the folder, so any
                // files written for the segments must already be deleted.
                Wait.Until(() => folder.FileNames.SequenceEqual(new[] { "video.ts" }));
                Assert.Equal(joined, File.ReadAllBytes(folder["video.ts"]));
            }
        }
    }
}
