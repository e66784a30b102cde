using System;
using System.Windows;
using DataVisualizerLib;

namespace DataVisualizer
{
	/// <summary>
	/// Standalone host: a window showing MainControl, with no IDE service handed in.
	/// MainControl reads "-cedbg &lt;serial&gt;" from the command line itself.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			var control = new MainControl();
			control.SetStudioService(null);
			var window = new Window { Title = "Data Visualizer", Content = control, Width = 1200, Height = 800 };
			window.Closed += (sender, e) => control.Close();
			new Application().Run(window);
		}
	}
}
