using SystemInterface.IO;

namespace NewRelic.SupportCollator.Client.Wrapper.System.IO
{
	public interface IStreamReaderStatic
	{
		IStreamReader CreateStreamReader(string path);
		/// <summary>
		/// The stream overload lets callers choose the sharing mode when opening.
		/// </summary>
		IStreamReader CreateStreamReader(IStream stream);
	}
}
