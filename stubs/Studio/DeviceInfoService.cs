// Stand-in for the IDE's device descriptions (IDeviceInfoService): it knows the one device that
// the TcfBackend stand-in simulates, with its address spaces, memory segments, fuse and lock-bit
// registers, signature and Vcc range.
using System.Collections.Generic;
using System.Linq;
using Teltarex.Studio.Extensibility.Toolchain;
using Teltarex.Studio.Services.Device;
using TcfBackend;

namespace StudioStandIn
{
	public class DeviceInfoService : IDeviceInfoService
	{
		public readonly SimulatedDevice Device = new SimulatedDevice();

		public IDevice GetDeviceFromName(string deviceName)
		{
			return deviceName == Device.Name ? Device : null;
		}

		public IDevice GetDeviceFromDeviceId(uint signature)
		{
			return signature == SimulatedDevice.Signature ? Device : null;
		}

		/// <summary>The simulated device has no JTAG interface, so no JTAG id.</summary>
		public IDevice GetDeviceFromJtagId(uint jtagId)
		{
			return null;
		}

		public Platforms GetPlatform(string deviceName)
		{
			return Platforms.AVR;
		}
	}

	public class SimulatedDevice : IDevice
	{
		public const uint Signature = SimulatedTarget.Signature;

		private readonly List<Segment> _segments = new List<Segment> {
			new Segment("prog", "flash", 0, 32 * 1024), new Segment("eeprom", "eeprom", 0, 1024),
			new Segment("fuses", "fuses", 0, 3), new Segment("lockbits", "lockbits", 0, 1),
			new Segment("signatures", "signatures", 0, 3) };

		private readonly RegisterGroup _fuses = new RegisterGroup("fuses",
			new Register("LOW", 0, 0xFF, new Bitfield("CKDIV8", 0x80), new Bitfield("CKOUT", 0x40), new Bitfield("SUT", 0x30), new Bitfield("CKSEL", 0x0F)),
			new Register("HIGH", 1, 0xFF, new Bitfield("RSTDISBL", 0x80), new Bitfield("DWEN", 0x40), new Bitfield("SPIEN", 0x20),
				new Bitfield("WDTON", 0x10), new Bitfield("EESAVE", 0x08), new Bitfield("BOOTSZ", 0x06), new Bitfield("BOOTRST", 0x01)),
			new Register("EXTENDED", 2, 0x07, new Bitfield("BODLEVEL", 0x07)));

		private readonly RegisterGroup _lockbits = new RegisterGroup("lockbits",
			new Register("LOCKBIT", 0, 0x3F, new Bitfield("LB", 0x03), new Bitfield("BLB0", 0x0C), new Bitfield("BLB1", 0x30)));

		public string Name
		{
			get { return SimulatedTarget.DeviceName; }
		}

		public string Family
		{
			get { return "ATmega"; }
		}

		public string Architecture
		{
			get { return "AVR8"; }
		}

		public IList<IVariant> Variants
		{
			get { return new IVariant[] { new Variant() }; }
		}

		public IEnumerable<IPropertyGroup> PropertyGroups
		{
			get { return new IPropertyGroup[0]; }
		}

		public IAddressSpace GetAddressSpace(string addressSpaceName)
		{
			return _segments.Any(s => s.AddressSpace.Id == addressSpaceName) ? new AddressSpace(addressSpaceName) : null;
		}

		public IList<IMemorySegment> GetAddressSpaceSegmentsMerged(string addressSpaceName, string segmentType)
		{
			return _segments.Where(s => s.AddressSpace.Id == addressSpaceName && (string.IsNullOrEmpty(segmentType) || s.Type == segmentType))
				.Cast<IMemorySegment>().ToList();
		}

		public IList<IRegisterGroup> GetRegister(string groupName)
		{
			return new[] { _fuses, _lockbits }.Where(g => string.Equals(g.AddressSpace.Id, groupName, System.StringComparison.OrdinalIgnoreCase))
				.Cast<IRegisterGroup>().ToList();
		}

		public IEnumerable<IRegisterGroup> GetFuses()
		{
			return new[] { _fuses };
		}

		private class Variant : IVariant
		{
			public float VccMin { get { return 1.8f; } }

			public float VccMax { get { return 5.5f; } }
		}

		private class AddressSpace : IAddressSpace
		{
			public AddressSpace(string id)
			{
				Id = id;
			}

			public string Id { get; private set; }

			public string Name
			{
				get { return Id; }
			}
		}

		private class Segment : IMemorySegment
		{
			public readonly IAddressSpace AddressSpace;
			public readonly string Type;

			public Segment(string addressSpace, string type, ulong start, ulong size)
			{
				AddressSpace = new AddressSpace(addressSpace);
				Type = type;
				Start = start;
				Size = size;
			}

			public ulong Start { get; private set; }

			public ulong Size { get; private set; }

			public bool OverlapsWith(ulong start, ulong size, string segmentType)
			{
				return Matches(segmentType) && start < Start + Size && Start < start + size;
			}

			public bool Contains(ulong start, ulong size, string segmentType)
			{
				return Matches(segmentType) && start >= Start && start + size <= Start + Size;
			}

			private bool Matches(string segmentType)
			{
				return segmentType == "unknown" || segmentType == Type;
			}
		}

		private class RegisterGroup : IRegisterGroup
		{
			public RegisterGroup(string addressSpace, params IRegister[] registers)
			{
				AddressSpace = new AddressSpace(addressSpace);
				Registers = registers;
			}

			public IAddressSpace AddressSpace { get; private set; }

			public IEnumerable<IRegister> Registers { get; private set; }
		}

		private class Register : IRegister
		{
			public Register(string name, uint offset, uint mask, params IBitfield[] bitfields)
			{
				Name = name;
				Offset = offset;
				Mask = mask;
				Bitfields = bitfields;
			}

			public string Name { get; private set; }

			public uint Offset { get; private set; }

			public uint Size
			{
				get { return 1; }
			}

			public uint Mask { get; private set; }

			public IEnumerable<IBitfield> Bitfields { get; private set; }
		}

		private class Bitfield : IBitfield
		{
			public Bitfield(string name, uint mask)
			{
				Name = name;
				Mask = mask;
			}

			public string Name { get; private set; }

			public uint Mask { get; private set; }
		}
	}
}
