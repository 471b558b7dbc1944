/*
 * Hides the DotNetZip archive types behind interfaces so that archives are built through a factory
 * and can be faked. ZipFileStatic creates a ZipFile that forwards each call to one wrapped Ionic
 * archive, and each added file or text entry is returned wrapped as a ZipEntry.
 */
using System;
using IonicZip = Ionic.Zip;

namespace NewRelic.SupportCollator.Client.Wrapper.Ionic.Zip
{
    public interface IZipFileStatic
    {
        IZipFile CreateZipFile();
    }

    /// <summary>
    /// Disposal releases the archive. Entries take effect only when Save is called.
    /// </summary>
    public interface IZipFile : IDisposable
    {
        IZipEntry AddFile(string fileName);
        IZipEntry AddEntry(string entryName, string content);
        void Save(string destDirectory);
    }

    public interface IZipEntry
    {
        /// <summary>
        /// Settable so an entry can be renamed inside the archive.
        /// </summary>
        string FileName { get; set; }
    }

    public class ZipFileStatic : IZipFileStatic
    {
        public IZipFile CreateZipFile()
        {
            // Each call starts a new, empty Ionic archive, so separate wrappers never share
            // entries.
            return new ZipFile(new IonicZip::ZipFile());
        }
    }

    public class ZipFile : IZipFile
    {
        private readonly IonicZip::ZipFile _zipFile;

        public ZipFile(IonicZip::ZipFile zipFile)
        {
            _zipFile = zipFile;
        }

        /// <summary>
        /// Both add methods wrap the entry Ionic has just created, so assigning FileName on the
        /// result renames that entry inside this same archive.
        /// </summary>
        public IZipEntry AddFile(string fileName) { return new ZipEntry(_zipFile.AddFile(fileName)); }
        public IZipEntry AddEntry(string entryName, string content) { return new ZipEntry(_zipFile.AddEntry(entryName, content)); }
        public void Save(string destDirectory) { _zipFile.Save(destDirectory); }
        public void Dispose() { _zipFile.Dispose(); }
    }

    public class ZipEntry : IZipEntry
    {
        private readonly IonicZip::ZipEntry _zipEntry;

        public ZipEntry(IonicZip::ZipEntry zipEntry)
        {
            _zipEntry = zipEntry;
        }

        public string FileName { get { return _zipEntry.FileName; } set { _zipEntry.FileName = value; } }
    }
}
