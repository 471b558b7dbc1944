/*
 * Wraps the System.Diagnostics process, module and file-version types behind interfaces, so
 * callers can list processes and read their memory, handle, CPU-time and module data through types
 * they can substitute. ProcessStatic is the entry point: it asks the framework for processes and
 * wraps each one in Process. Process wraps its main module and module list in ProcessModule, which
 * wraps version data in FileVersionInfo. Each wrapper holds one framework object and forwards
 * every property read to it, copying no values at construction. The abstract contract classes are
 * tied to their interfaces by Code Contracts attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysDiag = System.Diagnostics;

namespace NewRelic.SupportCollator.Client.Wrapper.System.Diagnostics
{
    public interface IFileVersionInfo
    {
        string FileVersion { get; }
    }

    public class FileVersionInfo : IFileVersionInfo
    {
		private readonly SysDiag::FileVersionInfo _systemFileVersionInfo;
        
		private void ContractInvariants()
        {
        }

        /// <summary>
        /// The object is stored as given, and FileVersion reads through it on each access.
        /// </summary>
        public FileVersionInfo(SysDiag::FileVersionInfo systemFileVersionInfo)
        {
            _systemFileVersionInfo = systemFileVersionInfo;
        }

        public string FileVersion { get { return _systemFileVersionInfo.FileVersion; } }
    }

    /// <summary>
    /// The attribute points Code Contracts tooling at IProcessContracts as the home of this
    /// interface's contract conditions.
    /// </summary>
    [global::System.Diagnostics.Contracts.ContractClass(typeof(IProcessContracts))]
    public interface IProcess
    {
        string ProcessName { get; }
        IProcessModule MainModule { get; }

        IEnumerable<IProcessModule> Modules { get; }
        int HandleCount { get; }
        long NonpagedSystemMemorySize64 { get; }
        long PagedMemorySize64 { get; }
        long WorkingSet64 { get; }
        long VirtualMemorySize64 { get; }
        TimeSpan TotalProcessorTime { get; }
        int Id { get; }
    }

    /// <summary>
    /// The class is abstract, so it can't be constructed directly; it exists to carry contract
    /// members for IProcess.
    /// </summary>
    [global::System.Diagnostics.Contracts.ContractClassFor(typeof(IProcess))]
    abstract class IProcessContracts : IProcess
    {
        public abstract string ProcessName { get; }
        public abstract IProcessModule MainModule { get; }

        public IEnumerable<IProcessModule> Modules { get { return null; } }
        public abstract int HandleCount { get; }
        public abstract long NonpagedSystemMemorySize64 { get; }
        public abstract long PagedMemorySize64 { get; }
        public abstract long WorkingSet64 { get; }
        public abstract long VirtualMemorySize64 { get; }
        public abstract TimeSpan TotalProcessorTime { get; }
        public abstract int Id { get; }
    }

    [global::System.Diagnostics.Contracts.ContractClass(typeof(IProcessModuleContracts))]
    public interface IProcessModule
    {
        string ModuleName { get; }
        string FileName { get; }

        IFileVersionInfo FileVersionInfo { get; }
    }

    [global::System.Diagnostics.Contracts.ContractClassFor(typeof(IProcessModule))]
    abstract class IProcessModuleContracts : IProcessModule
    {
        public abstract string ModuleName { get; }
        public abstract string FileName { get; }

        public IFileVersionInfo FileVersionInfo { get { return null; } }
    }

    [global::System.Diagnostics.Contracts.ContractClass(typeof(IProcessStaticContracts))]
    public interface IProcessStatic
    {
        IEnumerable<IProcess> GetProcesses();
        IEnumerable<IProcess> GetProcessesByName(string processName);
    }

    [global::System.Diagnostics.Contracts.ContractClassFor(typeof(IProcessStatic))]
    abstract class IProcessStaticContracts : IProcessStatic
    {
        public IEnumerable<IProcess> GetProcesses()
        {
            return null;
        }

        public IEnumerable<IProcess> GetProcessesByName(string processName)
        {
            return null;
        }
    }

    /// <summary>
    /// The properties are thin pass-throughs to the wrapped process, except for MainModule and
    /// Modules, which wrap framework modules in ProcessModule.
    /// </summary>
    public class Process : IProcess
    {
        private readonly SysDiag::Process _systemProcess;

        private void ContractInvariants()
        {
        }

        public Process(SysDiag::Process systemProcess)
        {
            _systemProcess = systemProcess;
        }

        /// <summary>
        /// A null main module stays null instead of being wrapped. Otherwise each read builds a new
        /// ProcessModule, so two reads return distinct objects over the same module.
        /// </summary>
        public IProcessModule MainModule { get { return _systemProcess.MainModule == null ? null : new ProcessModule(_systemProcess.MainModule); } }
        /// <summary>
        /// A null module collection becomes an empty list. Otherwise the non-generic collection is
        /// cast to ProcessModule, null entries are dropped, and the rest are wrapped lazily, so
        /// each enumeration makes fresh wrappers. For example, three entries with one null yield
        /// two ProcessModule objects.
        /// </summary>
        public IEnumerable<IProcessModule> Modules { get { return _systemProcess.Modules == null ? (IEnumerable<IProcessModule>)new List<IProcessModule>() : _systemProcess.Modules.Cast<SysDiag::ProcessModule>().Where(systemProcessModule => systemProcessModule != null).Select(systemProcessModule => new ProcessModule(systemProcessModule)); } }
        public string ProcessName { get { return _systemProcess.ProcessName; } }
        public int HandleCount { get { return _systemProcess.HandleCount; } }
        public long NonpagedSystemMemorySize64 { get { return _systemProcess.NonpagedSystemMemorySize64; } }
        public long PagedMemorySize64 { get { return _systemProcess.PagedMemorySize64; } }
        public long WorkingSet64 { get { return _systemProcess.WorkingSet64; } }
        public long VirtualMemorySize64 { get { return _systemProcess.VirtualMemorySize64; } }
        public TimeSpan TotalProcessorTime { get { return _systemProcess.TotalProcessorTime; } }
        public int Id { get { return _systemProcess.Id; } }
    }

    public class ProcessModule : IProcessModule
    {
        private readonly SysDiag::ProcessModule _systemProcessModule;

        private void ContractInvariants()
        {
        }

        public ProcessModule(SysDiag::ProcessModule systemProcessModule)
        {
            _systemProcessModule = systemProcessModule;
        }

        public string FileName { get { return _systemProcessModule.FileName; } }
        /// <summary>
        /// A new FileVersionInfo wrapper is built on every read around the module's current version
        /// object.
        /// </summary>
        public IFileVersionInfo FileVersionInfo { get { return new FileVersionInfo(_systemProcessModule.FileVersionInfo); } }
        public string ModuleName { get { return _systemProcessModule.ModuleName; } }
    }

    public class ProcessStatic : IProcessStatic
    {
        public IEnumerable<IProcess> GetProcesses()
        {
            // The framework array is fetched when this method is called, but the null filter and
            // wrapping run lazily on each enumeration of the result.
            return SysDiag::Process.GetProcesses().Where(systemProcess => systemProcess != null).Select(systemProcess => new Process(systemProcess));
        }

        public IEnumerable<IProcess> GetProcessesByName(string processName)
        {
            // The name is passed to the framework unchanged, and the result gets the same null
            // filter and lazy wrapping as GetProcesses.
            return SysDiag::Process.GetProcessesByName(processName).Where(systemProcess => systemProcess != null).Select(systemProcess => new Process(systemProcess));
        }
    }
}
