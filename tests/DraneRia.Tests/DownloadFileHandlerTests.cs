/*
 * Checks how DownloadFileHandler chooses its destination path from a folder, a file name and a
 * flag, and how its ".part" file counts toward finishing and then moves.
 */
using System.IO;
using DraneRia.Data;
using DraneRia.FileHandler;
using Xunit;

namespace DraneRia.Tests
{
    public class DownloadFileHandlerTests
    {
        [Fact]
        public void TakenNamesGetASuffixOrAreReplacedAndInvalidCharactersAreDropped()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllText(folder["taken.bin"], "old");
                File.WriteAllText(folder["part.bin.part"], "old");

                // With the flag true, an existing "taken.bin" makes the handler pick
                // "taken(1).bin", with the number placed before the extension.
                Assert.Equal(folder["taken(1).bin"], new DownloadFileHandler(folder.Path, "taken.bin", true).DestinationPath);
                // A leftover "part.bin.part" also counts as taken, even though "part.bin" itself
                // does not exist.
                Assert.Equal(folder["part(1).bin"], new DownloadFileHandler(folder.Path, "part.bin", true).DestinationPath);
                // With the flag false, the existing file is used as it stands, and the next line
                // shows that it is emptied to zero bytes.
                Assert.Equal(folder["taken.bin"], new DownloadFileHandler(folder.Path, "taken.bin", false).DestinationPath);
                Assert.Equal(0, new FileInfo(folder["taken.bin"]).Length);
                // The "/" in "a/b.bin" is dropped rather than treated as a folder, which yields
                // "ab.bin".
                Assert.Equal(folder["ab.bin"], new DownloadFileHandler(folder.Path, "a/b.bin", true).DestinationPath);
            }
        }

        [Fact]
        public void PartFileCountsUntilFinishedAndTheFinishedFileMovesToANewPath()
        {
            using (var folder = new TempFolder())
            {
                var handler = new DownloadFileHandler(folder.Path, "file.bin", true);
                var state = new DownloadItemState { ContentSize = 4 };
                // Before any part file exists, the state's ContentSize of 4 does not count as
                // finished.
                Assert.False(handler.IsFinished(state));
                File.WriteAllText(folder["file.bin.part"], "data");
                // FileSize reads the part file, which holds the 4 ASCII bytes of "data".
                Assert.Equal(4, handler.FileSize);
                handler.FinishDownloadFile();
                // After FinishDownloadFile, the same state with ContentSize 4 counts as finished.
                Assert.True(handler.IsFinished(state));

                handler.MoveDownloadFile(folder["moved.bin"]);

                Assert.Equal(folder["moved.bin"], handler.DestinationPath);
                Assert.Equal("data", File.ReadAllText(folder["moved.bin"]));
                // The move takes the finished file straight to "moved.bin" and leaves nothing
                // under the first name.
                Assert.False(File.Exists(folder["file.bin"]));
            }
        }
    }
}
