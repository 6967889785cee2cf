/*
 * Writes downloaded bytes to the end of one file through a single FileStream. Dispose closes the
 * stream and then raises GotDisposed, which DownloadFileHandler uses to forget its writer. Write
 * must not be called after that, because the stream field is then null.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;

namespace DraneRia.FileHandler
{
    public class DownloadFileWriter : IDisposable
    {
        public event EventHandler GotDisposed;
        private FileStream _fileStream;

        public DownloadFileWriter(string fileName)
        {
            Open(fileName);
        }

        public FileStream FileStream
        {
            get { return _fileStream; }
            set { _fileStream = value; }
        }

        /// <summary>
        /// Writes the first bytesReceived bytes of the buffer, so bytesReceived must not exceed its
        /// length.
        /// </summary>
        public void Write(byte[] downBuffer, int bytesReceived)
        {
            _fileStream.Write(downBuffer, 0, bytesReceived);
        }


        public void Dispose()
        {
            Close();
            if (GotDisposed != null) GotDisposed(this, EventArgs.Empty);
        }

        private void Close()
        {
            if (_fileStream != null)
            {
                _fileStream.Close();
                // Nulling the stream makes a second Dispose skip the close, though GotDisposed is
                // raised again.
                _fileStream = null;
            }
        }

        /// <summary>
        /// Opens the existing file first, to write after its data, and creates a new one only if
        /// that throws. FileShare.Write lets other writers open the file too.
        /// </summary>
        private void Open(string fileName)
        {
            SafeFileHandle handle;
            try
            {
                handle = ZlpIOHelper.CreateFileHandle(fileName, ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                    ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Write);
            }
            catch (Exception)
            {

                handle = ZlpIOHelper.CreateFileHandle(fileName, ZetaLongPaths.Native.CreationDisposition.New,
                    ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Write);
            }
            _fileStream = new FileStream(handle, FileAccess.Write);
            // Resuming appends: with a 4,096-byte file, the next write lands at offset 4,096.
            _fileStream.Seek(0, SeekOrigin.End);
        }
    }
}
