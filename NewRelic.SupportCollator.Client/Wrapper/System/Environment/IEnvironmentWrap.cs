/*
 * Puts Environment.GetFolderPath behind an interface, letting a substitute supply special-folder
 * paths in place of the real system.
 */
using SysEnviron = System.Environment;

namespace NewRelic.SupportCollator.Client.Wrapper.System.Environment
{
	public interface IEnvironmentWrap
	{
		string GetFolderPath(SysEnviron.SpecialFolder specialFolder);
	}

	public class EnvironmentWrap : IEnvironmentWrap
	{
		public string GetFolderPath(SysEnviron.SpecialFolder specialFolder)
		{
			return SysEnviron.GetFolderPath(specialFolder);
		}
	}
}
