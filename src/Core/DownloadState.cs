/*
 * Download states whose numeric order matters: DownloadManager reports the lowest value among its
 * children.
 */
namespace DraneRia.Core
{
    public enum DownloadState
    {
        BeforeStart,
        Downloading = 2,
        Connecting,
        Error = 5,
        NotFound,
        Stopping,
        Stopped,
        NonStarted,
        NotReachable,
        ChecksumError,
        Finishing,
        Finished
    }
}
