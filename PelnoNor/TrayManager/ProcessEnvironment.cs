/*
 * Returns another process's environment variables as a Hashtable by reading that process's memory
 * directly. NtQueryInformationProcess gives the PEB address. Fixed offsets from it lead to the
 * parameters pointer, and from that to the block's address and size. The block is decoded as
 * UTF-16 and split into name=value pairs. Every read goes through WindowsApi.ReadProcessMemory and
 * throws Win32Exception on failure.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TrayManager
{
    /// <summary>
    /// Reads the environment of another process from its own memory: its PEB, then its process
    /// parameters, then the environment block. The offsets are those of a process of this tool's
    /// bitness.
    /// </summary>
    public static class ProcessEnvironment
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        public static IDictionary GetEnvironmentVariables(Process process)
        {
            var is64Bit = IntPtr.Size == 8;
            var information = new ProcessBasicInformation();
            int returnLength;
            // Information class 0 fills ProcessBasicInformation. A nonzero NTSTATUS becomes an
            // exception that shows it as eight hex digits.
            var status = NtQueryInformationProcess(process.Handle, 0, ref information, Marshal.SizeOf(information), out returnLength);
            if (status != 0)
            {
                throw new InvalidOperationException(string.Format("NtQueryInformationProcess failed with status 0x{0:X8}.", status));
            }

            var parameters = ReadPointer(process.Handle, information.PebBaseAddress + (is64Bit ? 0x20 : 0x10));
            var environment = ReadPointer(process.Handle, parameters + (is64Bit ? 0x80 : 0x48));
            // The size is read as a pointer-sized value and cast to int, so the whole block is
            // copied in one read.
            var environmentSize = ReadPointer(process.Handle, parameters + (is64Bit ? 0x3F0 : 0x290)).ToInt64();
            var block = Encoding.Unicode.GetString(Read(process.Handle, environment, (int)environmentSize));

            var variables = new Hashtable();
            // Entries are separated by NUL characters. The empty strings the split leaves at the
            // block's end have no '=', so they are skipped. A later duplicate name overwrites an
            // earlier one.
            foreach (var entry in block.Split('\0'))
            {
                // Entries such as "=C:=C:\dir" hold each drive's current folder and are no
                // variables.
                var separator = entry.IndexOf('=');
                if (separator > 0)
                {
                    variables[entry.Substring(0, separator)] = entry.Substring(separator + 1);
                }
            }
            return variables;
        }

        private static IntPtr ReadPointer(IntPtr processHandle, IntPtr address)
        {
            var buffer = Read(processHandle, address, IntPtr.Size);
            // Widens the 4 or 8 bytes read from the target into an IntPtr of this process's size.
            return IntPtr.Size == 8 ? (IntPtr)BitConverter.ToInt64(buffer, 0) : (IntPtr)BitConverter.ToInt32(buffer, 0);
        }

        private static byte[] Read(IntPtr processHandle, IntPtr address, int size)
        {
            var buffer = new byte[size];
            IntPtr bytesRead;
            if (!WindowsApi.ReadProcessMemory(processHandle, address, buffer, (IntPtr)size, out bytesRead))
            {
                throw new Win32Exception();
            }
            return buffer;
        }
    }
}
