using System;

namespace DataVisualizerLib.Views.Graph.UI
{
	public partial class TriggerControl
	{
		#region Publics Members

		/// <summary>Class property</summary>
		public TriggerModule Trigger { get; set; }

		#endregion

		#region Protected Members

		/// <summary>Index of the channel used as trigger source</summary>
		protected int TriggerSource;

		#endregion
	}
}
