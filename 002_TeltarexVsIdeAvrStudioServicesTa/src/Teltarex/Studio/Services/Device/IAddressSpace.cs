/*
 * An address space of a device, known by its id and name.
 */
namespace Teltarex.Studio.Services.Device
{
	public interface IAddressSpace
	{
		string Id { get; }

		string Name { get; }
	}
}
