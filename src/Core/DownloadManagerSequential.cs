/*
 * Starts only the first unfinished item. The manager's own Stopped event then calls DownloadAsync
 * again, which moves on to the next unfinished item until every item is finished.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace DraneRia.Core
{
    [DataContract]
    public class DownloadManagerSequential : DownloadManager
    {
        public override void DownloadAsync()
        {
            _isInDownloadMode = true;

            // The handler is removed first so it is subscribed at most once, and it stays off once
            // no unfinished item remains.
            Stopped -= DownloadManagerSequential_Stopped;

            foreach (var downloadItem in DownloadItems.ToList())
            {
                if (downloadItem.State.State != DownloadState.Finished)
                {
                    Stopped += DownloadManagerSequential_Stopped;
                    downloadItem.DownloadAsync();
                    break;
                }
            }
        }

        private void DownloadManagerSequential_Stopped(IDownloadItem sender, System.EventArgs e)
        {
            DownloadAsync();
        }
    }
}
