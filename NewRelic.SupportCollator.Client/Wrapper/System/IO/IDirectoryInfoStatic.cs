/*
 * Turns a path into an IDirectoryInfo through an interface, so a substitute factory can create
 * directory objects instead.
 */
using SystemInterface.IO;
using SystemWrapper.IO;

namespace NewRelic.SupportCollator.Client.Wrapper.System.IO
{
	public interface IDirectoryInfoStatic
	{
		IDirectoryInfo CreateDirectoryInfo(string path);
	}

	public class DirectoryInfoStatic : IDirectoryInfoStatic
	{
		public IDirectoryInfo CreateDirectoryInfo(string path)
		{
			return new DirectoryInfoWrap(path);
		}
	}
}
