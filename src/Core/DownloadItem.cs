/*
 * Runs one download on a background task and reports its end through Stopped. DownloadAsync
 * creates a task and a fresh cancellation source only when there is no task or the last one has
 * completed, so calls made while it runs start nothing new. Stop cancels the current source, and
 * StopAndWait also waits on the task. ResetStoppedDownload clears the partial file, but only when
 * no task is running.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Data;
using DraneRia.ProtocolHandler;

namespace DraneRia.Core
{
    [DataContract]
    public class DownloadItem : IDownloadItem
    {
        [DataMember]
        public DownloadItemData DownloadData { get; private set; }

        [DataMember]
        public DownloadItemState State { get; set; }
        
        [DataMember]
        public CancellationTokenSource CancellationTokenSource { get; private set; }
        [DataMember]
        private readonly object _downloadAsyncLock = new object();
        public event IDownloadItemEventHandler Stopped;
        [DataMember]
        private HttpHandler _downloadHandler { get; set; }

        public DownloadItem(DownloadItemData downloadData)
        {
            Init(downloadData);
        }

        private void Init(DownloadItemData downloadData)
        {
            DownloadData = downloadData;

            CancellationTokenSource = new CancellationTokenSource();

            _downloadHandler = new HttpHandler();

            State = new DownloadItemState();
        }

        /// <summary>
        /// This is not a data member, so it is null after deserialization and the next
        /// DownloadAsync builds a new task.
        /// </summary>
        private Task _downloadThread { get; set; }

        public void Download()
        {
            _downloadHandler.Download(DownloadData, State, CancellationTokenSource.Token);
        }

        public void DownloadAsync()
        {
            lock (_downloadAsyncLock)
            {
                if (_downloadThread == null || _downloadThread.IsCompleted)
                {
                    // A new source for each run means that cancellation from an earlier Stop does
                    // not cancel the new run.
                    CancellationTokenSource = new CancellationTokenSource();

                    _downloadThread = new Task(() =>
                        _downloadHandler.Download(DownloadData, State, CancellationTokenSource.Token));
                    // The continuation runs whether the download completes, faults or is
                    // cancelled, so Stopped fires in every case.
                    _downloadThread.ContinueWith(_ => Stopped?.Invoke(this, new EventArgs()));
                }
                // Only a task that is still in the Created status is started; one that is running
                // or already scheduled is left alone.
                if (!(_downloadThread.IsCompleted || _downloadThread.Status == TaskStatus.Running
                   || _downloadThread.Status == TaskStatus.WaitingToRun || _downloadThread.Status == TaskStatus.WaitingForActivation))
                    _downloadThread.Start();
            }
        }

        public void ResetStoppedDownload()
        {
            // A running download would keep writing to the file being reset.
            if (_downloadThread != null && !_downloadThread.IsCompleted)
                throw new InvalidOperationException();

            DownloadData.GetFileHandler().ResetFile();
            State.DownloadedBytes = 0;
        }

        public void Stop()
        {
            State.State = DownloadState.Stopping;

            CancellationTokenSource.Cancel();
        }

        public void StopAndWait(int milliseconds)
        {
            Stop();
            _downloadThread?.Wait(milliseconds);
        }
    }
}
