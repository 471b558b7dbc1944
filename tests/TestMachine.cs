/*
 * Gives each test a throwaway slice of the machine: keys under HKLM, files in the agent folder or
 * in temp folders. Each step registers an undo that Dispose runs in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share this machine's registry and agent folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Writes the registry keys and agent files a test needs, and removes them when disposed.
    /// </summary>
    public sealed class TestMachine : IDisposable
    {
        private readonly List<Action> _cleanups = new List<Action>();

        public static string CommonAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
        public static string AgentFolder { get { return Path.Combine(CommonAppData, "New Relic", ".NET Agent"); } }

        public RegistryKey Key(RegistryKey root, string path)
        {
            // Cleanup is registered before the key is created and missing keys are ignored, so
            // deleting a parent tree first leaves later child deletions harmless.
            _cleanups.Add(() => root.DeleteSubKeyTree(path, false));
            return root.CreateSubKey(path);
        }

        public RegistryKey Key(string path)
        {
            return Key(Registry.LocalMachine, path);
        }

        /// <summary>
        /// Registers no cleanup; callers place such files in a temp or agent folder that is
        /// removed.
        /// </summary>
        public string File(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public string AgentFile(string relativePath, string content)
        {
            // Each call registers deletion of the whole agent parent folder; repeat deletions fail
            // with a not-found error that Dispose swallows.
            _cleanups.Add(() => Directory.Delete(Path.Combine(CommonAppData, "New Relic"), true));
            return File(Path.Combine(AgentFolder, relativePath), content);
        }

        public string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            _cleanups.Add(() => Directory.Delete(folder, true));
            return folder;
        }

        public void Dispose()
        {
            foreach (var cleanup in _cleanups)
            {
                try { cleanup(); } catch (IOException) { }
            }
        }
    }
}
