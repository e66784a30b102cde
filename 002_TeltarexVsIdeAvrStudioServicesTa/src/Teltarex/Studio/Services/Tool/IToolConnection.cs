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
	/// A tool on USB, known by its vendor and product ids.
	/// </summary>
	public class UsbToolConnection : IToolConnection
	{
		public UsbToolConnection(IEnumerable<string> productIds, long vendorId = 0x3EB)
		{
			ProductId = new List<string>(productIds);
			VendorId = vendorId;
		}

		public long VendorId { get; private set; }

		/// <summary>
		/// The product ids, as hexadecimal text such as "0x2141".
		/// </summary>
		public IList<string> ProductId { get; private set; }
	}
}
