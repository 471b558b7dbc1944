/*
 * Wraps Windows calls: a check that the current user is an administrator, IIS detection from the
 * registry, and a memory scan of another process for module names. The scan walks memory regions
 * with VirtualQueryEx upward from address zero. It reads each committed, accessible region in 1
 * MiB chunks and searches each chunk byte by byte for the UTF-16 form of every name not yet found.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace TrayManager
{
    public static class WindowsApi
    {
        private const string IisRegistryPath = @"SOFTWARE\Microsoft\InetStp";
        /// <summary>
        /// These are region state and protection values as VirtualQueryEx reports them. Only
        /// committed pages without no-access or guard protection are read.
        /// </summary>
        private const uint MemCommit = 0x1000;
        private const uint PageNoAccess = 0x01;
        private const uint PageGuard = 0x100;
        private const int ChunkSize = 1024 * 1024;

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryBasicInformation
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualQueryEx(IntPtr processHandle, IntPtr address, out MemoryBasicInformation buffer, IntPtr length);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadProcessMemory(IntPtr processHandle, IntPtr baseAddress, byte[] buffer, IntPtr size, out IntPtr bytesRead);

        public static bool IsUserAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsIisInstalled()
        {
            return GetIisMajorVersion() > 0;
        }

        /// <summary>
        /// A MajorVersion of 6 counts as installed but fails this test. A missing key gives 0,
        /// which fails both tests.
        /// </summary>
        public static bool IsIis7OrGreater()
        {
            return GetIisMajorVersion() >= 7;
        }

        /// <summary>
        /// The MajorVersion value of IIS's setup key, or 0 when IIS is not installed.
        /// </summary>
        private static int GetIisMajorVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(IisRegistryPath))
            {
                // A missing value gives the default 0. Convert.ToInt32 also accepts a number
                // stored as a string, but throws on non-numeric text.
                return key == null ? 0 : Convert.ToInt32(key.GetValue("MajorVersion", 0));
            }
        }

        /// <summary>
        /// Searches the committed, readable memory of a process for each name, as the loader
        /// stores module paths (UTF-16). Each name found is marked true in namesAndLoadState and
        /// returned.
        /// </summary>
        public static IEnumerable<string> GetModulesByQuery(IntPtr processHandle, HybridDictionary namesAndLoadState)
        {
            var patterns = namesAndLoadState.Keys.Cast<string>().ToDictionary(name => name, name => Encoding.Unicode.GetBytes(name));
            // The overlap is the longest pattern's byte length minus one. For a 20-character name
            // (40 bytes), each chunk starts 1,048,537 bytes after the previous one. An empty
            // dictionary makes Max throw InvalidOperationException.
            var overlap = patterns.Values.Max(pattern => pattern.Length) - 1;
            var buffer = new byte[ChunkSize];
            var found = new List<string>();
            var address = IntPtr.Zero;
            MemoryBasicInformation region;

            // The loop ends once every name is found, or when VirtualQueryEx returns 0 past the
            // last region it can describe.
            while (found.Count < patterns.Count && VirtualQueryEx(processHandle, address, out region, (IntPtr)Marshal.SizeOf(typeof(MemoryBasicInformation))) != IntPtr.Zero)
            {
                var regionEnd = region.BaseAddress.ToInt64() + region.RegionSize.ToInt64();
                if (region.State == MemCommit && (region.Protect & (PageNoAccess | PageGuard)) == 0)
                {
                    // Chunks overlap by one name's length, so a name across a chunk border is found.
                    for (var chunk = region.BaseAddress.ToInt64(); chunk < regionEnd; chunk += ChunkSize - overlap)
                    {
                        IntPtr bytesRead;
                        // The last chunk of a region is shortened to what remains. A failed read
                        // abandons the rest of that region, and the scan moves on to the next
                        // region.
                        if (!ReadProcessMemory(processHandle, (IntPtr)chunk, buffer, (IntPtr)Math.Min(ChunkSize, regionEnd - chunk), out bytesRead))
                        {
                            break;
                        }

                        // ToList fixes the matches before found is changed inside the loop. Names
                        // already found are not searched again in later chunks.
                        foreach (var pattern in patterns.Where(pattern => !found.Contains(pattern.Key) && IndexOf(buffer, (int)bytesRead, pattern.Value) >= 0).ToList())
                        {
                            namesAndLoadState[pattern.Key] = true;
                            found.Add(pattern.Key);
                        }
                    }
                }

                address = (IntPtr)regionEnd;
            }

            return found;
        }

        private static int IndexOf(byte[] buffer, int length, byte[] pattern)
        {
            // A plain scan over the first length bytes that returns the first match offset. It
            // returns -1 at once when the pattern is longer than length.
            for (var i = 0; i <= length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
