using Teltarex.Studio.Services.Device;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// A register of a device (a fuse or lock byte) with the value read from, or to write to,
	/// the target.
	/// </summary>
	public class TargetRegister
	{
		public TargetRegister(IRegister register, string addressSpace)
		{
			Name = register.Name;
			Address = register.Offset;
			Size = register.Size;
			Mask = register.Mask;
			AddressSpace = addressSpace;
		}

		public string Name { get; private set; }

		public string AddressSpace { get; private set; }

		public uint Address { get; private set; }

		public uint Size { get; private set; }

		public uint Mask { get; private set; }

		public uint Value { get; set; }

		/// <summary>
		/// Whether <see cref="Value"/> holds a value read or set.
		/// </summary>
		public bool HasValue { get; set; }
	}
}
