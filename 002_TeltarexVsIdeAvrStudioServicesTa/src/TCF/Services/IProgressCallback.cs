/*
 * Declares an empty class with no members to override or call.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	public class IProgressCallback {
	}
}
