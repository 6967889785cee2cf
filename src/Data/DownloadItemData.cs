/*
 * Holds one download's source URL and target file, and owns the DownloadFileHandler that reserves
 * and manages that file on disk. The constructors and UpdateFileName build a handler first and
 * then read FileDirectory and FileName back from its DestinationPath, because the handler may
 * strip invalid characters or add a numbered suffix. ID follows FileDestination, so it changes
 * when the file is renamed. Property changes are raised synchronously on the calling thread.
 */
using DraneRia.FileHandler;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using ZetaLongPaths;

namespace DraneRia.Data
{
    [DataContractAttribute]
    public class DownloadItemData : INotifyPropertyChanged
    {
        [DataMemberAttribute]
        private DownloadFileHandler _fileHandler;

        [DataMemberAttribute]
        private string _id = string.Empty;
        [DataMemberAttribute]
        private string _fileDirectory = string.Empty;
        [DataMemberAttribute]
        private string _fileName = string.Empty;

        /// <summary>
        /// Passed to every handler this object creates, so a rename in UpdateFileName keeps the
        /// same choice between numbering and overwriting existing files.
        /// </summary>
        private readonly bool _newFile;
        /// <summary>
        /// True only when the constructor took the name from the URL; HttpHandler then replaces it
        /// with a name from the response headers, if one is given.
        /// </summary>
        public readonly bool IsAutomaticFileName;

        public DownloadItemData()
        {
            // Without a target file, ID falls back to a fresh GUID string.
            ID = Guid.NewGuid().ToString();
        }

        public DownloadItemData(Uri downloadLocation, string fileDirectory, bool newFile = true) : this(downloadLocation, fileDirectory, null, newFile)
        {
        }

        public DownloadItemData(Uri downloadLocation, string fileDirectory, string fileName, bool newFile = true)
        {
            DownloadLocation = downloadLocation;
            FirePropertyChanged("DownloadLocation");

            _newFile = newFile;
            if (fileName == null)
            {
                // The last URL path segment becomes the name, e.g. a URL ending in
                // /files/setup.exe gives setup.exe.
                fileName = downloadLocation.Segments[downloadLocation.Segments.Length - 1];
                IsAutomaticFileName = true;
            }


            _fileHandler = new DownloadFileHandler(fileDirectory, fileName, _newFile);
            // Set before FileName, so on a new object FileDestination is first announced by the
            // FileName setter, once both parts are non-empty.
            FileDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_fileHandler.DestinationPath);
            FileName = ZlpPathHelper.GetFileNameFromFilePath(_fileHandler.DestinationPath);

            ID = FileDestination;

        }

        public void UpdateFileName(string fileName)
        {
            // This throws InvalidOperationException while a writer is open, leaving the old
            // handler untouched; otherwise both old files are removed before the new name is
            // reserved in the same directory.
            _fileHandler.DeleteDownloadFile();
            _fileHandler.Dispose();
            _fileHandler = new DownloadFileHandler(FileDirectory, fileName, _newFile);
            FileDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_fileHandler.DestinationPath);
            FileName = ZlpPathHelper.GetFileNameFromFilePath(_fileHandler.DestinationPath);

            ID = FileDestination;
        }

        public string ID
        {
            get
            {
                return this._id;
            }
            private set
            {
                _id = value;
                FirePropertyChanged("ID");
            }
        }

        public string FileDestination
        {
            get
            {
                return ZlpPathHelper.Combine(FileDirectory, FileName);
            }
        }

        public string FileDirectory
        {
            get
            {
                return _fileDirectory;
            }
            set
            {
                _fileDirectory = value;
                if (this._fileDirectory != string.Empty && this._fileName != string.Empty)
                    FirePropertyChanged("FileDestination");

                FirePropertyChanged("FileDirectory");
            }
        }
        [DataMemberAttribute]
        public Uri DownloadLocation { get; set; }

        public string FileName
        {
            get
            {
                return _fileName;
            }

            set
            {
                _fileName = value;
                if (this._fileDirectory != string.Empty && this._fileName != string.Empty)
                    FirePropertyChanged("FileDestination");

                FirePropertyChanged("FileName");
            }
        }

        public DownloadFileHandler GetFileHandler()
        {
            return _fileHandler;
        }

        #region INPCPart
        public event PropertyChangedEventHandler PropertyChanged;

        public void FirePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
