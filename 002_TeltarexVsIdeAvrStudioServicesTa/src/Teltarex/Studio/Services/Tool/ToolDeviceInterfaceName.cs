namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// The names of the interfaces between a tool and a device, as the backend spells them.
	/// </summary>
	public static class ToolDeviceInterfaceName
	{
		public const string Jtag = "JTAG";
		public const string Pdi = "PDI";
		public const string Updi = "UPDI";
		public const string DebugWire = "debugWIRE";
		public const string Isp = "ISP";
		public const string Swd = "SWD";
		public const string AWire = "aWire";
		public const string Tpi = "TPI";
		public const string Hvsp = "HVSP";
		public const string Hvpp = "HVPP";
		public const string None = "None";
	}
}
