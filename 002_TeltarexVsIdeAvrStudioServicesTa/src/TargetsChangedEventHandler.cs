using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// Handler for changes in the list of targets.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="e">The event arguments.</param>
	public delegate void TargetsChangedEventHandler(object sender, EventArgs e);
}
