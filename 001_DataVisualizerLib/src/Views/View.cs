/*
 * An abstract StackPanel base class with no members of its own.
 */
using System.Windows.Controls;

namespace DataVisualizerLib.Views
{
    public abstract class View : StackPanel
    {
    }
}
