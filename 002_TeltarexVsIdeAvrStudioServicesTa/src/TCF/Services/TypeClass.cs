/*
 * Type kinds, numbered 0 to 9, with unknown as zero and error as nine.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public enum TypeClass
	{
		unknown		= 0,
		cardinal	= 1,
		integer		= 2,
		real		= 3,
		pointer		= 4,
		array		= 5,
		composite	= 6,
		enumeration	= 7,
		function	= 8,
		error		= 9
	}
}
