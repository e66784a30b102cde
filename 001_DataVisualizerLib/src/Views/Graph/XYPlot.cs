/*
 * Declares an empty XY plot type with no members yet.
 */
namespace DataVisualizerLib.Views.Graph
{
    internal class XYPlot
    {
    }
}
