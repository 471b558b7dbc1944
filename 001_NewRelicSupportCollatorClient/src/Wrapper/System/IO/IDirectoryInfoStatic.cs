using SystemInterface.IO;

namespace NewRelic.SupportCollator.Client.Wrapper.System.IO
{
	public interface IDirectoryInfoStatic
	{
		/// <summary>
		/// Wraps DirectoryInfo creation so the log directory can be faked.
		/// </summary>
		IDirectoryInfo CreateDirectoryInfo(string path);
	}
}
