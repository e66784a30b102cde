using System.Collections.Generic;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// Maps between source lines and code addresses of the program being debugged.
	/// </summary>
	public interface IDebugLineInfo
	{
		IList<ICodeLocation> From(string file, ulong line);

		IList<ICodeLocation> From(string file, ulong line, ulong column);

		IList<ICodeLocation> From(ulong startAddress, ulong endAddress);

		IList<ICodeLocation> From(ulong address);
	}
}
