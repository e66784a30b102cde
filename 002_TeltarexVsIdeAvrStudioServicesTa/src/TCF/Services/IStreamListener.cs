/*
 * Callbacks for stream creation and disposal, using the event-handler shape of a sender plus
 * EventArgs.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IStreamListener 
	{
        void OnCreated(object sender, System.EventArgs e);

		void OnDisposed(object sender, System.EventArgs e);
	}
}
