using System;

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
}
