/*
 * Downloads a playlist, then each entry it lists, and joins the entries into one output file. The
 * constructor queues the playlist as the only item. When the playlist finishes, the Stopped
 * handler parses it and adds one item per entry, each resolved against the playlist's directory.
 * After the last item stops, the manager raises Stopped with this container as sender, and
 * FinishFile appends every entry in list order into the output file and then deletes all item
 * files, the playlist included. A lock and a flag make that merge happen at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DraneRia.ContainerParser;
using DraneRia.Data;
using ZetaLongPaths;

namespace DraneRia.Core
{
    [DataContract]
    public class DownloadContainer : DownloadManagerSequential
    {
        [DataMember]
        private IContainerParser _containerParser { get; set; }
        [DataMember]
        private string _finalFilename { get; set; }
        [DataMember]
        private string _fileDirectory { get; set; }
        [DataMember]
        private Uri _url { get; set; }
        [DataMember]
        private Uri _parentUrl { get; set; }

        private volatile bool _finishingFile;
        [DataMember]
        private readonly object _finishingLock = new object();
        public DownloadContainer(IContainerParser parser, Uri url, string finalFilename, string fileDirectory)
        {
            _containerParser = parser;
            _finalFilename = ZlpPathHelper.Combine(fileDirectory, finalFilename);
            _fileDirectory = fileDirectory;
            _url = url;
            // The base URI is the playlist's directory, so for a playlist at a/b/list.m3u8 the
            // entry seg1.ts resolves to a/b/seg1.ts.
            _parentUrl = new Uri(url, ".");

            // DownloadData describes the merged output file: FinishFile writes through its file
            // handler, and its ID is compared with event senders.
            DownloadData = new DownloadItemData(url, fileDirectory, finalFilename);

            // Event subscriptions are not serialized, so AfterDeserilisation subscribes again.
            Stopped += DownloadContainer_Stopped;

            // The playlist stays at index 0; the Count == 1 check, FinishFile's existence check
            // and Skip(1) all depend on that position.
            var downloadData = new DownloadItemData(url, fileDirectory, true);
            DownloadItems.Add(new DownloadItem(downloadData));
        }

        [OnDeserialized]
        void AfterDeserilisation(StreamingContext context)
        {
            // Event subscriptions are not serialized, so the constructor's one is made again.
            Stopped += DownloadContainer_Stopped;
        }

        private void DownloadContainer_Stopped(IDownloadItem sender, EventArgs e)
        {
            // Only the playlist exists yet; once it has finished, parse it and queue segments.
            if (DownloadItems.Count == 1 && DownloadItems[0].State.State == DownloadState.Finished)
            {
                // Each Add raises a collection change, which hooks the new item's events and
                // starts it at once if the manager is in download mode.
                _containerParser.Parse(DownloadItems[0].DownloadData.FileDestination).ForEach(
                    p => Add(new Uri(_parentUrl, p), _fileDirectory));
            }
            else if (DownloadItems.Where(p => p.State.State != DownloadState.Finished).Count() == 0
             && sender.DownloadData.ID == DownloadData.ID)
            {
                // Reached when no item is unfinished and the sender has this container's ID, as
                // with the event the manager raises with itself as sender.
                FinishFile();
            }
        }

        private void FinishFile()
        {
            // Several Stopped events can arrive. The lock and flag stop a second merge, and the
            // flag is not serialized, so it is false again after a reload.
            lock (_finishingLock)
            {
                if (!_finishingFile)
                {
                    _finishingFile = true;
                    // Once the files are deleted, the playlist no longer exists, so any later call
                    // skips the merge.
                    if (DownloadItems.Count > 0)
                        if (DownloadItems[0]?.DownloadData?.FileDestination != null &&
                            ZlpIOHelper.FileExists(DownloadItems[0].DownloadData.FileDestination))
                        {
                            // Skip(1) leaves out the playlist, so the segments are appended in the
                            // order their lines appeared in it.
                            MultipleFilesToSingleFile(DownloadItems.Skip(1).Select(p => p.DownloadData.FileDestination).ToList(), DownloadData.GetFileHandler());
                            // Only the files are deleted; the items stay in the collection.
                            DeleteDownloadItems(DownloadItems);
                        }
                }
            }
        }

        private void DeleteDownloadItems(System.Collections.ObjectModel.ObservableCollection<IDownloadItem> downloadItems)
        {
            foreach (IDownloadItem donwloadItem in downloadItems)
            {
                ZlpIOHelper.DeleteFile(donwloadItem.DownloadData.FileDestination);
            }
        }

        private static void MultipleFilesToSingleFile(List<string> sourceFiles, FileHandler.DownloadFileHandler destFileHandler)
        {

            // The writer is disposed before FinishDownloadFile runs, so every segment is flushed
            // first.
            using (var writer = destFileHandler.CreateFileWriter())
            {
                foreach (string sourceFile in sourceFiles)
                {
                    using (var sfh = ZlpIOHelper.CreateFileHandle(sourceFile, ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                                       ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read))
                    using (var reader = new System.IO.FileStream(sfh, System.IO.FileAccess.Read))
                        reader.CopyTo(writer.FileStream);
                }
            }

            destFileHandler.FinishDownloadFile();
        }
    }
}
