/*
 * Tracks one download's progress: state, size reported by the server, bytes written and whether
 * the server allows resuming. Setters raise PropertyChanged, passing each raise to
 * ViewHelper.ExecuteOnGuiThread. DownloadedBytes throttles its events so that only noticeable
 * progress is reported, and ChangeWithoutNotification writes the stored fields with no events at
 * all.
 */
using System;
using System.ComponentModel;
using DraneRia.Core;
using System.Runtime.Serialization;
using AbCommons.Helper;
using System.Net;

namespace DraneRia.Data
{
    [DataContractAttribute]
    public class DownloadItemState : INotifyPropertyChanged
    {
        [DataMemberAttribute]
        private DownloadState _state;

        [DataMemberAttribute]
        private bool _resumable;
        [DataMemberAttribute]
        private long _contentSize;

        /// <summary>
        /// Last value announced by DownloadedBytes; the throttle measures progress from here, not
        /// from the stored count.
        /// </summary>
        private long _lastReportedDownloadedBytes;
        [DataMemberAttribute]
        private long _downloadedBytes;
        [DataMemberAttribute]
        private DateTime? _firstStartTime;

        /// <summary>
        /// Sets the fields directly, so no PropertyChanged fires and the throttle baseline stays
        /// unchanged.
        /// </summary>
        public void ChangeWithoutNotification(DownloadState state, long contentSize, long downloadedBytes)
        {
            _state = state;
            _contentSize = contentSize;
            _downloadedBytes = downloadedBytes;
        }

        public double Percentage
        {
            get
            {
                // Nothing expected and nothing written counts as complete. Otherwise an unknown
                // size (0 or -1) shows 0, and e.g. 250 of 1000 bytes gives 25.
                if (ContentSize == 0 && DownloadedBytes == 0)
                {
                    return 100;
                }
                else if (ContentSize == 0 || ContentSize == -1)
                {
                    return 0;
                }
                else
                {
                    return (Convert.ToDouble(DownloadedBytes) / Convert.ToDouble(ContentSize)) * 100.00f;
                }
            }
        }

        public DownloadState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    FirePropertyChanged("State");
                }
            }
        }

        public WebExceptionStatus LastError { get; set; }

        public bool Resumable
        {
            get { return _resumable; }
            set
            {
                _resumable = value;
                FirePropertyChanged("Resumable");
            }
        }

        public long ContentSize
        {
            get { return _contentSize; }
            set
            {
                if (_contentSize != value)
                {
                    _contentSize = value;
                    FirePropertyChanged("ContentSize");
                    this.FirePropertyChanged("Percentage");
                }
            }
        }

        public long DownloadedBytes
        {
            get { return _downloadedBytes; }

            set
            {
                if (_downloadedBytes != value)
                {
                    _downloadedBytes = value;
                    // Notifies only when the change since the last report exceeds 0.1% of
                    // ContentSize: with 1,000,000 bytes, moving from 0 to 500 stays silent, while
                    // moving to 1,500 fires. Reaching ContentSize always fires; with ContentSize
                    // 0, only that case can fire.
                    if ((ContentSize != 0 &&
                        Math.Abs(_lastReportedDownloadedBytes / (double)ContentSize - value / (double)ContentSize) > 0.001)
                        || value == ContentSize) // To get to 100% it can't check the 0.1 % difference...
                    {
                        _lastReportedDownloadedBytes = value;
                        FirePropertyChanged("DownloadedBytes");
                        FirePropertyChanged("Percentage");
                    }

                }
            }
        }
        public DateTime? FirstStartTime
        {
            get
            {
                return this._firstStartTime;
            }
            set
            {
                this._firstStartTime = value;
                FirePropertyChanged("FirstStartTime");
            }
        }

        #region INPCPart

        public event PropertyChangedEventHandler PropertyChanged;

        public void FirePropertyChanged(string propertyName)
        {
            // The handler check runs inside the delegate, so subscribers are read when it
            // executes, not at the call.
            ViewHelper.ExecuteOnGuiThread(() =>
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        #endregion
    }
}
