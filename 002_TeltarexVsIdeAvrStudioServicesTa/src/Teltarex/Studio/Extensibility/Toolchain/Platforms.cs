namespace Teltarex.Studio.Extensibility.Toolchain
{
	/// <summary>
	/// The device platforms the studio builds for.
	/// </summary>
	public enum Platforms
	{
		AVR,
		AVR32,
		SAM
	}
}
