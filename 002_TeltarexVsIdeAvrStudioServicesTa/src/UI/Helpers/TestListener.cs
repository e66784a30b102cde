/*
 * Writes TCF test-suite progress and results to a log viewer, tagging each piece of text with the
 * peer's ID.
 */
using System;

using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Debug.Tests;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.UI.Helpers
{
	public class TestListener : TCFTestSuite.ITestListener
	{
		private readonly TCFLogViewer				viewer;
		private readonly IPeer						peer;

		public TestListener(TCFLogViewer viewer, IPeer peer)
		{
			this.viewer = viewer;
			this.peer = peer;
		}

		public void Progress(string label, int done, int total)
		{
			// For example "Test 3 of 10: label", followed by a separate line break.
			viewer.DoAppendText(peer.GetID(), "Test " + done + " of " + total + ": " + label);
			viewer.DoAppendText(peer.GetID(), "\r\n");
		}

		public void Done(ICollection<Exception> errors)
		{
			// The failure header ends with a line break; the success header does not.
			if (errors.Count > 0)
			{
				viewer.DoAppendText(peer.GetID(), "**** TEST FAILURES ****\r\n");
			}
			else {
				viewer.DoAppendText(peer.GetID(), "**** TESTS COMPLETED SUCESSFULLY ****");
			}
			// For each error, the message and stack trace are written, then those of one level of
			// inner exception if present, then a line break.
			foreach (Exception x in errors)
			{
				viewer.DoAppendText(peer.GetID(), x.Message);
				viewer.DoAppendText(peer.GetID(), x.StackTrace);
				if (x.InnerException != null)
				{
					viewer.DoAppendText(peer.GetID(), x.InnerException.Message);
					viewer.DoAppendText(peer.GetID(), x.InnerException.StackTrace);
				}
				viewer.DoAppendText(peer.GetID(), "\r\n");
			}
		}
	}
}
