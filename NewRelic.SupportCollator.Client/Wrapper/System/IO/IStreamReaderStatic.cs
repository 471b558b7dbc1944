/*
 * Creates stream readers through an interface, either from a file path or from a stream already
 * opened, so a substitute factory can supply the readers instead.
 */
using SystemInterface.IO;
using SystemWrapper.IO;

namespace NewRelic.SupportCollator.Client.Wrapper.System.IO
{
	public interface IStreamReaderStatic
	{
		IStreamReader CreateStreamReader(string path);
		IStreamReader CreateStreamReader(IStream stream);
	}

	public class StreamReaderStatic : IStreamReaderStatic
	{
		public IStreamReader CreateStreamReader(string path)
		{
			return new StreamReaderWrap(path);
		}

		public IStreamReader CreateStreamReader(IStream stream)
		{
			return new StreamReaderWrap(stream);
		}
	}
}
