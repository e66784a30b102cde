/*
 * Holds a running command's progress and latest partial result; each setter overwrites fields in
 * place, so readers see only the most recent values.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// Keeps the last progress and partial result of a running command.
	/// </summary>
	public class IntermediateResult : IIntermediateResult
	{
		public string Description { get; private set; }
		public int ProgressComplete { get; private set; }
		public int ProgressTotal { get; private set; }
		public object[] Result { get; private set; }

		/// <summary>
		/// Description stays null until a setProgress call gives one.
		/// </summary>
		public IntermediateResult(int progressComplete, int progressTotal, object[] result) {
			ProgressComplete = progressComplete;
			ProgressTotal = progressTotal;
			Result = result;
		}

		public void setProgress(string description, int progress) {
			Description = description;
			ProgressComplete = progress;
		}

		/// <summary>
		/// The total is set first, so the two-argument overload it calls changes only the
		/// description and the amount done.
		/// </summary>
		public void setProgress(string description, int progress, int progressTotal) {
			ProgressTotal = progressTotal;
			setProgress(description, progress);
		}

		public void setIntermediateResult(object[] obj) {
			Result = obj;
		}

		/// <summary>
		/// Raises the amount done to the total, so 40 of 100 becomes 100 of 100.
		/// </summary>
		public void setCompleted() {
			ProgressComplete = ProgressTotal;
		}
	}
}
