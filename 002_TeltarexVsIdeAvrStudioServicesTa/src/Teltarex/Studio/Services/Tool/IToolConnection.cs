using System.Collections.Generic;

namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// How a kind of tool is connected.
	/// </summary>
	public interface IToolConnection
	{
	}

	/// <summary>
	/// A tool on USB, known by its product ids.
	/// </summary>
	public class UsbToolConnection : IToolConnection
	{
		public UsbToolConnection(IEnumerable<string> productIds)
		{
			ProductId = new List<string>(productIds);
		}

		/// <summary>
		/// The product ids, as hexadecimal text such as "0x2141".
		/// </summary>
		public IList<string> ProductId { get; private set; }
	}
}
