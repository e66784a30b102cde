/*
 * Declares the abstract contract a dashboard container must fulfil, with no state or behaviour of
 * its own. It covers sizing, adding, removing and finding elements, selection, edit and endpoint
 * visibility modes, grid lines, background colour and writing content out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    ///     This is the interface of the dashboard which is required to allow implementions of container controls so that the
    ///     dashboard can be easily refactor into serveral tabs
    /// </summary>
    public abstract class ContainerControl : UserControl
    {
        public abstract void SetHeight(double height);

        public abstract void SetWidth(double width);

        public abstract void ResizeWidth(IDashboardElement element);

        public abstract void ConfigSelect(FrameworkElement element);

        public abstract IDashboardElement GetElement(uint id);

        public abstract void AddElementToCanvas(IDashboardElement element);

        public abstract void RemoveElementFromCanvas(UIElement element);

        public abstract void initConfigSelector();
        public abstract void SetCanvas(int groupId);

        public abstract FrameworkElement getSelected();

        public abstract void stackpanel_SizeChanged(object sender, SizeChangedEventArgs e);

        public abstract void Dispose();
        public abstract void OnEditMode_Checked(DashboardPanel dashboardPanel);
        public abstract void OnEditMode_Unchecked();
        public abstract void OnEndpointsVisible_Unchecked();
        public abstract void OnEndpointsVisible_Checked();


        /// <summary>
        /// CleanUpCanvas and ClearCanvas are separate abstract members, so each implementation
        /// decides what each one removes.
        /// </summary>
        public abstract void CleanUpCanvas();

        /// <summary>
        /// Takes the file text and returns a string, so the caller receives the updated contents as
        /// a return value; writeAttributesToFile follows the same pattern.
        /// </summary>
        public abstract string writeCanvasContent(string fileContents);
        public abstract void GridLines_OnChecked();
        public abstract void GridLines_OnUnChecked();
        public abstract double getCanvasHeight();
        public abstract double getCanvasWidth();
        public abstract void SetBackgroundCallback(Color color);

        public abstract string writeAttributesToFile(string fileContents);

        public abstract void ClearCanvas();
    }
}
