using System.Collections.Generic;

namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// A device as its description gives it: memories, registers, fuses and variants.
	/// </summary>
	public interface IDevice
	{
		string Name { get; }

		/// <summary>
		/// The family, such as "ATmega" or "ATxmega".
		/// </summary>
		string Family { get; }

		/// <summary>
		/// The architecture, such as "AVR8_XMEGA" or "CORTEX-M4".
		/// </summary>
		string Architecture { get; }

		IList<IVariant> Variants { get; }

		IEnumerable<IPropertyGroup> PropertyGroups { get; }

		IAddressSpace GetAddressSpace(string addressSpaceName);

		/// <summary>
		/// The segments of the given type in the address space, neighbours merged into one.
		/// </summary>
		IList<IMemorySegment> GetAddressSpaceSegmentsMerged(string addressSpaceName, string segmentType);

		/// <summary>
		/// The register groups of the given name.
		/// </summary>
		IList<IRegisterGroup> GetRegister(string groupName);

		IEnumerable<IRegisterGroup> GetFuses();
	}

	/// <summary>
	/// A package or speed variant of a device.
	/// </summary>
	public interface IVariant
	{
		float VccMin { get; }

		float VccMax { get; }
	}

	public interface IPropertyGroup
	{
		string Name { get; }

		IEnumerable<IProperty> Properties { get; }
	}

	public interface IProperty
	{
		string Name { get; }

		string Value { get; }
	}
}
