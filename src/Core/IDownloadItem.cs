/*
 * Shared contract for single downloads and for managers, so managers can hold other managers.
 */
using System;
using DraneRia.Data;

namespace DraneRia.Core
{
    /// <summary>
    /// The sender is the item that stopped, which may be a manager.
    /// </summary>
    public delegate void IDownloadItemEventHandler(IDownloadItem sender, EventArgs e);

    public interface IDownloadItem
    {
        void DownloadAsync();

        void Stop();

        void StopAndWait(int milliseconds = 5000);

        void ResetStoppedDownload();

        event IDownloadItemEventHandler Stopped;

        DownloadItemData DownloadData { get; }

        DownloadItemState State { get; }
    }
}
