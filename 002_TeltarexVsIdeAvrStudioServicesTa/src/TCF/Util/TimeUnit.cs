/*
 * Three time units, seconds, minutes and hours, which take the default enum values 0, 1 and 2.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util
{
		public enum TimeUnit 
		{
				seconds,
				minutes,
				hours
		}
}
