namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// An interface through which a tool programs or debugs a device.
	/// </summary>
	public interface IProgDbgInterface
	{
	}

	/// <summary>
	/// An interface that runs on a clock the user may set.
	/// </summary>
	public interface IClockedInterface : IProgDbgInterface
	{
		IInterfaceClock InterfaceClock { get; }
	}

	public interface IInterfaceClock
	{
		/// <summary>
		/// The clock in Hz used unless the user sets another.
		/// </summary>
		int DefaultFrequency { get; }
	}

	public interface IJtagInterface : IClockedInterface
	{
		/// <summary>
		/// The daisy chain settings, or null when the tool has none.
		/// </summary>
		IDaisyChain DaisyChain { get; }
	}

	public interface IDaisyChain
	{
		/// <summary>
		/// Whether the tool finds the devices of the chain itself.
		/// </summary>
		bool DaisyChainAutoDetect { get; }
	}

	public interface ISwdInterface : IClockedInterface
	{
	}

	public interface IPdiInterface : IClockedInterface
	{
	}

	public interface IIspInterface : IClockedInterface
	{
	}

	public interface IAWireInterface : IClockedInterface
	{
	}
}
