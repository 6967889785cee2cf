// Stand-in for the ZetaLongPaths library, which the NuGet registry here does not serve: only the
// members DraneRia calls, handed on to System.IO.
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        /// <summary>
        /// Every open shares reads, writes and deletes, so later opens, moves and deletes of the
        /// same file in the process go through.
        /// </summary>
        internal const System.IO.FileShare AnyShare = System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete;

        public static string ReadAllText(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, AnyShare))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public static bool FileExists(string path) => File.Exists(path);

        public static void DeleteFile(string path) => File.Delete(path);

        public static void MoveFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// OpenExisting throws when the file is missing, New when it exists. Under Mono a
        /// FileStream built on a handle never closes it, so the handle handed out owns the opened
        /// stream's handle and releases it when disposed or collected, and that stream is never
        /// finalised.
        /// </summary>
        public static SafeFileHandle CreateFileHandle(string path, Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess, Native.FileShare fileShare)
        {
            var stream = new FileStream(path,
                creationDisposition == Native.CreationDisposition.New ? FileMode.CreateNew : FileMode.Open,
                fileAccess == Native.FileAccess.GenericRead ? System.IO.FileAccess.Read : System.IO.FileAccess.Write,
                AnyShare);
            GC.SuppressFinalize(stream);
            return new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
        }
    }

    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);

        public static string GetDirectoryPathNameFromFilePath(string filePath) => Path.GetDirectoryName(filePath);

        public static string GetFileNameFromFilePath(string filePath) => Path.GetFileName(filePath);

        public static string GetFileNameWithoutExtension(string filePath) => Path.GetFileNameWithoutExtension(filePath);

        public static string GetExtension(string filePath) => Path.GetExtension(filePath);
    }

    public class ZlpFileInfo
    {
        private readonly string _path;

        public ZlpFileInfo(string path)
        {
            _path = path;
        }

        public long Length => new FileInfo(_path).Length;

        public void WriteAllText(string text)
        {
            using (var stream = new FileStream(_path, FileMode.Create, System.IO.FileAccess.Write, ZlpIOHelper.AnyShare))
            using (var writer = new StreamWriter(stream))
                writer.Write(text);
        }
    }
}

namespace ZetaLongPaths.Native
{
    public enum CreationDisposition
    {
        New,
        OpenExisting
    }

    public enum FileAccess
    {
        GenericRead,
        GenericWrite
    }

    public enum FileShare
    {
        Read,
        Write
    }
}
