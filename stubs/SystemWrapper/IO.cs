// Stand-in for the SystemWrapper package (not served here): the file-system interfaces and
// wrappers this project calls, each doing the real work over System.IO.
using System;
using System.IO;
using SystemInterface;
using SystemInterface.IO;

namespace SystemInterface
{
    public interface IDateTime
    {
        DateTime DateTimeInstance { get; }
    }
}

namespace SystemInterface.IO
{
    public interface IFile
    {
        bool Exists(string path);
        IStream Open(string path, FileMode mode, FileAccess access, FileShare share);
        string ReadAllText(string path);
    }

    public interface IDirectory
    {
        bool Exists(string path);
        string[] GetFiles(string path, string searchPattern);
    }

    public interface IPath
    {
        string Combine(string path1, string path2);
    }

    public interface IStream : IDisposable
    {
        Stream StreamInstance { get; }
        long Seek(long offset, SeekOrigin origin);
    }

    public interface IStreamReader : IDisposable
    {
        IStream BaseStream { get; }
        string ReadLine();
        string ReadToEnd();
    }

    public interface IDirectoryInfo
    {
        IFileInfo[] GetFiles();
    }

    public interface IFileInfo
    {
        string Name { get; }
        string FullName { get; }
        long Length { get; }
        IDateTime LastWriteTime { get; }
    }
}

namespace SystemWrapper
{
    public class DateTimeWrap : IDateTime
    {
        public DateTimeWrap(DateTime dateTime)
        {
            DateTimeInstance = dateTime;
        }

        public DateTime DateTimeInstance { get; private set; }
    }
}

namespace SystemWrapper.IO
{
    public class FileWrap : IFile
    {
        public bool Exists(string path) { return File.Exists(path); }
        public IStream Open(string path, FileMode mode, FileAccess access, FileShare share) { return new StreamWrap(File.Open(path, mode, access, share)); }
        public string ReadAllText(string path) { return File.ReadAllText(path); }
    }

    public class DirectoryWrap : IDirectory
    {
        public bool Exists(string path) { return Directory.Exists(path); }
        public string[] GetFiles(string path, string searchPattern) { return Directory.GetFiles(path, searchPattern); }
    }

    public class PathWrap : IPath
    {
        public string Combine(string path1, string path2) { return Path.Combine(path1, path2); }
    }

    public class StreamWrap : IStream
    {
        public StreamWrap(Stream stream)
        {
            StreamInstance = stream;
        }

        public Stream StreamInstance { get; private set; }
        public long Seek(long offset, SeekOrigin origin) { return StreamInstance.Seek(offset, origin); }
        public void Dispose() { StreamInstance.Dispose(); }
    }

    public class StreamReaderWrap : IStreamReader
    {
        private readonly StreamReader _streamReader;

        public StreamReaderWrap(string path)
        {
            _streamReader = new StreamReader(path);
        }

        public StreamReaderWrap(IStream stream)
        {
            _streamReader = new StreamReader(stream.StreamInstance);
        }

        public IStream BaseStream { get { return new StreamWrap(_streamReader.BaseStream); } }
        public string ReadLine() { return _streamReader.ReadLine(); }
        public string ReadToEnd() { return _streamReader.ReadToEnd(); }
        public void Dispose() { _streamReader.Dispose(); }
    }

    public class DirectoryInfoWrap : IDirectoryInfo
    {
        private readonly DirectoryInfo _directoryInfo;

        public DirectoryInfoWrap(string path)
        {
            _directoryInfo = new DirectoryInfo(path);
        }

        public IFileInfo[] GetFiles() { return Array.ConvertAll(_directoryInfo.GetFiles(), file => (IFileInfo)new FileInfoWrap(file)); }
    }

    public class FileInfoWrap : IFileInfo
    {
        private readonly FileInfo _fileInfo;

        public FileInfoWrap(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
        }

        public string Name { get { return _fileInfo.Name; } }
        public string FullName { get { return _fileInfo.FullName; } }
        public long Length { get { return _fileInfo.Length; } }
        public IDateTime LastWriteTime { get { return new DateTimeWrap(_fileInfo.LastWriteTime); } }
    }
}
