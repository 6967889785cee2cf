/*
 * Manages the two files behind one download: the final destination and a sibling with .part
 * appended, which receives the data. Construction reserves both as empty files under a
 * process-wide lock. CreateFileWriter hands out an appending writer on the part file, and
 * FinishDownloadFile later moves the part file onto the destination. ResetFile,
 * FinishDownloadFile, DeleteDownloadFile and MoveDownloadFile (the last only when the path
 * changes) throw InvalidOperationException while that writer is undisposed. Size and progress
 * checks prefer the part file, since the destination is only an empty placeholder until the move.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;
using DraneRia.Data;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace DraneRia.FileHandler
{
    [DataContractAttribute]
    public class DownloadFileHandler : IDisposable
    {
        /// <summary>
        /// Set by CreateFileWriter and cleared by the writer's GotDisposed event; while it is
        /// non-null, the file operations refuse to run.
        /// </summary>
        private DownloadFileWriter _fileWriter;

        [DataMemberAttribute]
        private string _destinationPath;
        [DataMemberAttribute]
        private string _whileDownloadingDestinationPath;

        public string DestinationPath
        {
            get
            {
                return _destinationPath;
            }

        }

        /// <summary>
        /// Part length if it exists, else destination length, else 0, as the destination stays
        /// empty until the part file replaces it.
        /// </summary>
        public long FileSize
        {
            get
            {
                long fileSize = 0;
                if (ZlpIOHelper.FileExists(_destinationPath) == true)
                {
                    fileSize = new ZlpFileInfo(_destinationPath).Length;
                }

                if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath) == true)
                {
                    // When both files exist the part file's length wins, e.g. an empty destination
                    // and a 4,096-byte part give 4,096.
                    fileSize = new ZlpFileInfo(_whileDownloadingDestinationPath).Length;
                }

                return fileSize;
            }
        }

        /// <summary>
        /// Static, so name selection and file creation in one handler cannot interleave with
        /// another's in the same process.
        /// </summary>
        private static readonly object _createFileLock = new object();

        private readonly string _whileDownloadingExtension = ".part";


        public DownloadFileHandler(string fileDirectory, string fileName, bool newFile)
        {

            // Invalid path characters are stripped from the directory and invalid name characters
            // from the name, e.g. a:b.txt becomes ab.txt.
            string destinationPath = PathCombineAndCorrect(fileDirectory, fileName);

            CreateFileAndChangeAttributes(destinationPath, newFile);

        }

        private static string PathCombineAndCorrect(string fileDirectory, string fileName)
        {
            foreach (char c in Path.GetInvalidPathChars())
            {
                fileDirectory = fileDirectory.Replace(c.ToString(), string.Empty);
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c.ToString(), string.Empty);
            }

            return ZlpPathHelper.Combine(fileDirectory, fileName);
        }

        private void CreateFileAndChangeAttributes(string destinationPath, bool newFile)
        {
            _destinationPath = destinationPath;
            _whileDownloadingDestinationPath = _destinationPath + _whileDownloadingExtension;

            lock (_createFileLock)
            {
                // A name counts as taken if either file exists, so a download still held only in
                // its part file blocks the name too.
                if (ZlpIOHelper.FileExists(_destinationPath) || ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
                {
                    if (newFile)
                    {
                        // Numbers from 1 upward until both paths are free: setup.exe becomes
                        // setup(1).exe, then setup(2).exe, and so on.
                        var i = 0;
                        do
                        {
                            ++i;
                            _destinationPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(destinationPath) + Path.DirectorySeparatorChar + ZlpPathHelper.GetFileNameWithoutExtension(destinationPath) + "(" + i + ")" + ZlpPathHelper.GetExtension(destinationPath);
                            _whileDownloadingDestinationPath = _destinationPath + _whileDownloadingExtension;
                        } while (ZlpIOHelper.FileExists(_destinationPath) || ZlpIOHelper.FileExists(_whileDownloadingDestinationPath));
                    }
                    else
                    {
                        // Overwriting: whatever exists at either path is deleted, so the new
                        // download starts from empty files.
                        if (ZlpIOHelper.FileExists(_destinationPath))
                            ZlpIOHelper.DeleteFile(_destinationPath);

                        if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
                            ZlpIOHelper.DeleteFile(_whileDownloadingDestinationPath);
                    }
                }

                ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetDirectoryPathNameFromFilePath(_whileDownloadingDestinationPath));
                // Both empty files are written while the lock is held, so the next handler's
                // existence check sees this name as taken.
                new ZlpFileInfo(_whileDownloadingDestinationPath).WriteAllText(string.Empty);
                new ZlpFileInfo(_destinationPath).WriteAllText(string.Empty);

                WaitForFile(_whileDownloadingDestinationPath);

                WaitForFile(_destinationPath);
            }

        }

        /// <summary>
        /// Prefers the part file over the destination, which stays empty until the part file
        /// replaces it; 0 when neither exists.
        /// </summary>
        public long GetAlreadyDownloadedSize()
        {
            string filePath = null;
            if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
            {
                filePath = _whileDownloadingDestinationPath;
            }
            else if (ZlpIOHelper.FileExists(_destinationPath))
            {
                filePath = _destinationPath;
            }

            if (filePath == null)
                return 0;

            var fileInfo = new ZlpFileInfo(filePath);
            return fileInfo.Length;

        }

        public bool IsFinished(DownloadItemState state)
        {
            // Finished when the part file has been moved onto the destination, or when the state
            // says all reported bytes arrived. Right after construction the first test fails,
            // because both files exist.
            return ((ZlpIOHelper.FileExists(_destinationPath) == true && !ZlpIOHelper.FileExists(_whileDownloadingDestinationPath)) ||
                    state.ContentSize == state.DownloadedBytes);
        }

        public void ResetFile()
        {
            // Throws before touching any file if a writer is still open; afterwards both files
            // exist again, empty.
            ThrowExceptionIfFileWriterOpen();
            lock (_createFileLock)
            {
                if (ZlpIOHelper.FileExists(_destinationPath))
                    ZlpIOHelper.DeleteFile(_destinationPath);

                if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
                    ZlpIOHelper.DeleteFile(_whileDownloadingDestinationPath);

                new ZlpFileInfo(_destinationPath).WriteAllText(string.Empty);
                new ZlpFileInfo(_whileDownloadingDestinationPath).WriteAllText(string.Empty);
            }

        }

        public DownloadFileWriter CreateFileWriter()
        {
            // An existing writer is returned again rather than a second stream being opened on the
            // part file.
            if (_fileWriter == null)
            {
                _fileWriter = new DownloadFileWriter(_whileDownloadingDestinationPath);
            }
            // Clearing the field on disposal is what lets the operations that call
            // ThrowExceptionIfFileWriterOpen proceed afterwards.
            _fileWriter.GotDisposed += (s, e) =>
            {
                _fileWriter = null;
            };

            return _fileWriter;
        }

        private void ThrowExceptionIfFileWriterOpen()
        {
            if (_fileWriter != null)
            {
                throw new InvalidOperationException("File is still open");
            }
        }

        public void FinishDownloadFile()
        {
            ThrowExceptionIfFileWriterOpen();

            lock (_createFileLock)
            {
                // The empty destination placeholder is removed before the part file is moved onto
                // its path.
                if (new ZlpFileInfo(_destinationPath).Length == 0)
                {
                    ZlpIOHelper.DeleteFile(_destinationPath);
                }
                else
                {
                    ZlpIOHelper.DeleteFile(_destinationPath);
                }

                ZlpIOHelper.MoveFile(_whileDownloadingDestinationPath, _destinationPath);

                WaitForFile(_destinationPath);
            }
        }

        /// <summary>
        /// Polls at most four times, 500 ms apart (about 2 seconds), and returns silently even if
        /// the file never appears.
        /// </summary>
        private void WaitForFile(string filePath)
        {
            var i = 0;
            while (!ZlpIOHelper.FileExists(filePath) && i < 4)
            {
                System.Threading.Thread.Sleep(500);
                ++i;
            }
        }

        public void DeleteDownloadFile()
        {
            ThrowExceptionIfFileWriterOpen();

            if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
                ZlpIOHelper.DeleteFile(_whileDownloadingDestinationPath);

            if (ZlpIOHelper.FileExists(_destinationPath))
                ZlpIOHelper.DeleteFile(_destinationPath);

        }

        public void MoveDownloadFile(string newDestination)
        {
            // The same path returns before the open-writer check, so this call does nothing even
            // while writing.
            if (newDestination == _destinationPath)
            {
                return;
            }

            ThrowExceptionIfFileWriterOpen();

            var prevWhileDownloadingDestination = _whileDownloadingDestinationPath;
            var prevDestination = _destinationPath;

            // Passing false deletes anything at the new paths and writes empty placeholders there,
            // which the moves below then replace. newDestination is used as given, without
            // character stripping.
            CreateFileAndChangeAttributes(newDestination, false);

            // Move whileDownloadingDestinationPath File
            if (ZlpIOHelper.FileExists(prevWhileDownloadingDestination))
            {
                ZlpIOHelper.DeleteFile(_whileDownloadingDestinationPath);
                ZlpIOHelper.MoveFile(prevWhileDownloadingDestination, _whileDownloadingDestinationPath);
            }

            // Move PartFile
            if (ZlpIOHelper.FileExists(prevDestination))
            {
                ZlpIOHelper.DeleteFile(_destinationPath);
                ZlpIOHelper.MoveFile(prevDestination, _destinationPath);
            }
        }

        /// <summary>
        /// Checks the part file first; a zero-length file counts as not started.
        /// </summary>
        public bool IsAlreadyStarted()
        {
            var tmpPath = String.Empty;

            if (ZlpIOHelper.FileExists(_whileDownloadingDestinationPath))
            {
                tmpPath = _whileDownloadingDestinationPath;
            }
            else if (ZlpIOHelper.FileExists(_destinationPath))
            {
                tmpPath = _destinationPath;
            }
            else { return false; }

            if (new ZlpFileInfo(tmpPath).Length == 0)
                return false;

            else
            {
                return true;
            }
        }
        public void Dispose()
        {
            // Only the writer is released; the files stay on disk.
            _fileWriter?.Dispose();
        }
    }
}
