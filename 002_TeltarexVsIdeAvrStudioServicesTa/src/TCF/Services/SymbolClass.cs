/*
 * Symbol kinds, numbered 0 to 4, with unknown as zero.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public enum SymbolClass
	{
		unknown		= 0,
		value		= 1,
		reference	= 2,
		function	= 3,
		type		= 4
	}
}
