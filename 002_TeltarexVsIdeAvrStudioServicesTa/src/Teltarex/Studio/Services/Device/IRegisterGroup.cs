using System.Collections.Generic;

namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// Registers of one address space, such as the fuses or the lock bits.
	/// </summary>
	public interface IRegisterGroup
	{
		IAddressSpace AddressSpace { get; }

		IEnumerable<IRegister> Registers { get; }
	}

	public interface IRegister
	{
		string Name { get; }

		/// <summary>
		/// The address in the address space.
		/// </summary>
		uint Offset { get; }

		uint Size { get; }

		uint Mask { get; }

		IEnumerable<IBitfield> Bitfields { get; }
	}

	public interface IBitfield
	{
		string Name { get; }

		uint Mask { get; }
	}
}
