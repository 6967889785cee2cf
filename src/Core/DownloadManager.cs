/*
 * Groups download items, passes each command on to all of them and presents their combined
 * progress as a single item. Adding to the collection runs the collection-changed handler, which
 * hooks each item's property changes and Stopped event and starts the item if the manager is in
 * download mode. Removing an item unhooks and stops it. State recomputes the totals from the
 * children on every read. StoppedFromItem forwards each child's stop, then raises Stopped for the
 * manager itself once no child is connecting or downloading.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DraneRia.Data;

namespace DraneRia.Core
{
    [DataContract]
    public class DownloadManager : IDownloadItem
    {
        [DataMember]
        private ObservableCollection<IDownloadItem> _downloadItems { get; set; }
        /// <summary>
        /// This flag is not a data member, so it is false after a reload until DownloadAsync is
        /// called again.
        /// </summary>
        [XmlIgnore]
        protected volatile bool _isInDownloadMode;

        /// <summary>
        /// One cached object is reused, so PropertyChanged subscribers on State keep receiving
        /// updates.
        /// </summary>
        [DataMember]
        private DownloadItemState _state = new DownloadItemState();

        public void Add(Uri url, string downloadDirectory, bool newFile = true) 
            => Add(url, downloadDirectory, null, newFile);
        public void Add(Uri url, string downloadDirectory, string fileName, bool newFile = true)
        {
            var downloadData = new DownloadItemData(url, downloadDirectory, fileName, newFile);
            // Adding to the collection triggers DownloadCollectionChangedHandler, which wires up
            // the new item.
            DownloadItems.Add(new DownloadItem(downloadData));
        }

        [XmlIgnore]
        public ObservableCollection<IDownloadItem> DownloadItems { get { return _downloadItems; } set { _downloadItems = value; } }

        private void State_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reading State recomputes the totals before a child's change is passed on as a change
            // of the manager.
            State.FirePropertyChanged(e.PropertyName);
        }

        [DataMember]
        public DownloadItemData DownloadData { get; set; }

        public DownloadItemState State
        {
            get
            {
                try
                {
                    // The snapshot keeps the calculation stable while other threads change the
                    // collection.
                    var items = _downloadItems.ToList();

                    // An empty manager reports Finished with zero sizes.
                    if (items.Count == 0)
                    {
                        _state.State = DownloadState.Finished;
                        _state.ContentSize = 0;
                        _state.DownloadedBytes = 0;
                        return _state;
                    }

                    // The lowest enum value wins. For example, children in Downloading (2) and
                    // Finished (13) give Downloading, so the manager is Finished only when all of
                    // its children are.
                    var state = items.Select(p => p.State.State).OrderBy(p => p).First();

                    var activeItems = items.Where(p => p.State.State == DownloadState.Connecting || p.State.State == DownloadState.Downloading);

                    long size = 0, downloadedBytes = 0;
                    if (activeItems.Any())
                    {
                        try
                        {
                            // The result is an average over the active children: content sizes 100
                            // and 300 give 200, and downloaded bytes 50 and 150 give 100.
                            size = activeItems.Sum(p => p.State.ContentSize) / activeItems.Count();
                        }
                        catch (NotSupportedException)
                        {
                            // If summing the content sizes throws NotSupportedException, the size
                            // is reported as -1.
                            size = -1;
                        }
                        downloadedBytes = activeItems.Sum(p => p.State.DownloadedBytes) / activeItems.Count();
                    }

                    _state.ChangeWithoutNotification(state, size, downloadedBytes);
                }
                catch (Exception) { }

                // If the calculation throws, the values from the last successful read are
                // returned.
                return _state;
            }
        }

        private void DownloadCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null && e.OldItems.Count > 0)
            {
                foreach (IDownloadItem item in e.OldItems)
                {
                    item.State.PropertyChanged -= State_PropertyChanged;
                    // A removed item is stopped and unhooked, so it no longer affects the manager.
                    item.Stop();
                    item.Stopped -= StoppedFromItem;
                }
            }
            if (e.NewItems != null && e.NewItems.Count > 0)
            {
                foreach (IDownloadItem item in e.NewItems)
                {
                    item.State.PropertyChanged += State_PropertyChanged;
                    // Items added while downloading start at once, which is how the container's
                    // parsed entries begin.
                    if (_isInDownloadMode)
                        item.DownloadAsync();
                    item.Stopped += StoppedFromItem;
                }
            }
        }

        public DownloadManager() : this(new IDownloadItem[0])
        { }

        public DownloadManager(params IDownloadItem[] downloadItems)
        {
            _downloadItems = new ObservableCollection<IDownloadItem>();
            // The handler is hooked before any items are added, so the initial items are wired up
            // as well.
            _downloadItems.CollectionChanged += DownloadCollectionChangedHandler;
            if (downloadItems != null)
            foreach (var downloadItem in downloadItems)
            {
                DownloadItems.Add(downloadItem);
            }
        }

        public virtual void DownloadAsync()
        {
            _isInDownloadMode = true;

            // The snapshot prevents errors if an item's handlers change the collection during the
            // loop.
            _downloadItems.ToList().ForEach(p => p.DownloadAsync());
        }

        public void ResetStoppedDownload()
        {
            // The wait is up to 3 seconds. A child still running after that throws
            // InvalidOperationException from its own reset.
            if (_isInDownloadMode)
                StopAndWait(3000);

            _downloadItems.ToList().ForEach(p => p.ResetStoppedDownload());
        }

        public void Stop()
        {
            _isInDownloadMode = false;

            _downloadItems.ToList().ForEach(p => p.Stop());
        }

        public void StopAndWait(int milliseconds)
        {
            _isInDownloadMode = false;

            // The children stop in parallel, so the total wait is about milliseconds rather than
            // that time for each child.
            System.Threading.Tasks.Parallel.ForEach(_downloadItems, (item) => item.StopAndWait(milliseconds));
        }

        private void StoppedFromItem(IDownloadItem sender, EventArgs e)
        {
            if (Stopped != null)
            {
                Stopped(sender, e);
            }

            // Subscribers get two events when the last active child stops: first with the child as
            // sender, then with the manager as sender.
            if (_downloadItems.FirstOrDefault(p => p.State.State == DownloadState.Connecting || p.State.State == DownloadState.Downloading) == null)
            {
                if (Stopped != null)
                    Stopped(this, e);
            }
        }

        public event IDownloadItemEventHandler Stopped;

        [OnDeserialized]
        void AfterDeserilisation(StreamingContext context)
        {
            // DataContractSerializer does not run the constructor, so the collection and item
            // events are hooked again here.
            _downloadItems.CollectionChanged += DownloadCollectionChangedHandler;

            foreach (var downloadItem in _downloadItems)
            {
                downloadItem.State.PropertyChanged += State_PropertyChanged;
                downloadItem.Stopped += StoppedFromItem;
            }
        }
    }
}
