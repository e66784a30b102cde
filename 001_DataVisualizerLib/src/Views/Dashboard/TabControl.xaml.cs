/*
 * Hosts several CanvasControl instances, one per TabItem in TabCtrl, and presents them to the
 * dashboard as a single ContainerControl. Parsing builds the tabs from a saved comma-separated
 * list. writeCanvasContent writes that list back out, followed by each tab's own content in tab
 * order. Most overrides forward the call to every tab's canvas, while a few read only the first
 * tab. Adding elements goes through the canvas field, so SetCanvas must choose a tab before
 * AddElementToCanvas is called.
 */
using Arction.Wpf.Charting.Annotations;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for TabControl.xaml
    /// </summary>
    public partial class TabControl : ContainerControl
    {
        /// <summary>
        /// Read by Parsing for the background colour and by ClearCanvas, so it must be set through
        /// the second constructor or dashboardInitialize before either of them runs.
        /// </summary>
        private DashboardPanel _dashboard;
        /// <summary>
        /// Target of AddElementToCanvas; only SetCanvas assigns it.
        /// </summary>
        public CanvasControl canvas;//global canvas set for special case
        /// <summary>
        /// Raw entries from the last Parsing call, empty ones included, kept so writeCanvasContent
        /// can write the same list back.
        /// </summary>
        string[] tabNames;

        public TabControl()
        {
            InitializeComponent();
        }

        public TabControl(DashboardPanel dashboard)
        {
            InitializeComponent();
            this._dashboard = dashboard;
        }

        public void dashboardInitialize(DashboardPanel dashboard)
        {
            this._dashboard = dashboard;//Hack: to set dashboard before initconfig view
        }

        /// <summary>
        /// Each entry has the form position-name. For example, "1-Main Tab,2-Logs," gives tab
        /// MainTab at index 0 and tab Logs at index 1, and the trailing empty entry is skipped. A
        /// tab is inserted at its position minus one, so a position must not point past the tabs
        /// already inserted.
        /// </summary>
        public void Parsing(string data, DashboardPanel dashboard)
        {
            string dashboardRow = "0";
            string dashboardColumn = "0";

            int i = 0;
            if (!data.Contains("}"))//There is a error when opening a dashboard with tab controls
            {
                tabNames = data.Split(',');
                foreach (string item in tabNames)
                {
                    // The counter also advances for empty entries, so canvas ids follow the order
                    // of entries in the string: 0:0:1 and 0:0:2 in the example above.
                    i++;
                    if (item != "")
                    {
                        string name = item.Split('-')[1];
                        name = name.Trim();
                        // All spaces are stripped, so "Main Tab" becomes MainTab for both the
                        // header and the Name.
                        name = name.Replace(" ", string.Empty);
                        TabItem tabToInsert = new TabItem();
                        tabToInsert.Header = name;
                        tabToInsert.Name = name;
                        // This local shadows the canvas field, which Parsing leaves unchanged.
                        CanvasControl canvas = new CanvasControl(dashboard);
                        canvas.dashboardId = dashboardRow + ":" + dashboardColumn + ":" + i.ToString();
                        canvas.initConfigSelector();
                        // The colour comes from the stored _dashboard, not from the dashboard
                        // argument.
                        canvas.SetBackground(_dashboard.canvasColor);
                        tabToInsert.Content = canvas;
                        TabCtrl.Items.Insert(Convert.ToInt32(item.Split('-')[0]) - 1, tabToInsert);
                    }
                }
            }
        }

        /// <summary>
        /// Like most overrides below, this applies the call to the canvas of every tab in tab
        /// order.
        /// </summary>
        public override void SetHeight(double height)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).SetHeight(height);
            }
        }

        /// <summary>
        /// Only the first tab is consulted, so at least one tab must exist; the same holds for
        /// writeAttributesToFile, getCanvasHeight and getCanvasWidth.
        /// </summary>
        public override FrameworkElement getSelected()
        {
            return ((CanvasControl)((TabItem)TabCtrl.Items[0]).Content).getSelected();
        }

        public override void SetWidth(double width)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).SetWidth(width);
            }
        }

        public override void ResizeWidth(IDashboardElement element)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).ResizeWidth(element);
            }
        }

        public override void ConfigSelect(FrameworkElement element)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).ConfigSelect(element);
            }
        }

        /// <summary>
        /// Searches the tabs in order and returns the first non-null match. It returns null when no
        /// tab holds the id or when there are no tabs.
        /// </summary>
        public override IDashboardElement GetElement(uint id)
        {
            IDashboardElement element = null;
            for (int i = 0; i < TabCtrl.Items.Count; i++)
            {
                element = ((CanvasControl)((TabItem)TabCtrl.Items[i]).Content).GetElement(id);
                if (element != null)
                {
                    break;
                }
            }
            return element;
        }

        /// <summary>
        /// groupId is one-based: groupId 1 selects the first tab.
        /// </summary>
        public override void SetCanvas(int groupId)
        {
            TabItem item = (TabItem)TabCtrl.Items[groupId - 1];
            canvas = (CanvasControl)item.Content;
        }

        public override void AddElementToCanvas(IDashboardElement element)
        {
            canvas.AddElementToCanvas(element);
        }

        public override void RemoveElementFromCanvas(UIElement element)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).RemoveElementFromCanvas(element);
            }
        }

        /// <summary>
        /// Each tab's canvas gets its selector when Parsing creates it.
        /// </summary>
        public override void initConfigSelector()
        {
        }

        public override void stackpanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).stackpanel_SizeChanged(sender, e);
            }
        }

        public override void Dispose()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).Dispose();
            }
        }

        public override void OnEditMode_Checked(DashboardPanel dashboardPanel)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).OnEditMode_Checked(dashboardPanel);
            }
        }

        public override void OnEditMode_Unchecked()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).OnEditMode_Unchecked();
            }
        }

        public override void OnEndpointsVisible_Unchecked()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).OnEndpointsVisible_Unchecked();
            }
        }

        public override void OnEndpointsVisible_Checked()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).OnEndpointsVisible_Checked();
            }
        }

        public override void CleanUpCanvas()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).CleanUpCanvas();
            }
        }

        public override string writeAttributesToFile(string fileContents)
        {
            return ((CanvasControl)((TabItem)TabCtrl.Items[0]).Content).writeAttributesToFile(fileContents);
        }

        /// <summary>
        /// Writes a header block and then each tab's canvas content. With tabNames ["1-Main
        /// Tab","2-Logs",""], the tab line is "1-Main Tab,2-Logs,". That is the same position-name
        /// form Parsing reads, with the original spaces kept.
        /// </summary>
        public override string writeCanvasContent(string fileContents)
        {
            string tabs = "";
            fileContents = fileContents + "{\r\n";
            fileContents = fileContents + "0,\r\n";
            fileContents = fileContents + "0,\r\n";
            fileContents = fileContents + "DB_TYPE_TAB,\r\n";

            for (int i = 0; i < tabNames.Length; i++)
            {
                if (tabNames[i] != "")
                {
                    tabs += tabNames[i] + ",";
                }
            }
            fileContents = fileContents + tabs + "\r\n";
            fileContents = fileContents + "670\n};\r\n";
            foreach (TabItem item in TabCtrl.Items)
            {
                // Each canvas receives the text built so far and returns it with its own part
                // appended, so tab order decides the order in the output.
                fileContents = ((CanvasControl)item.Content).writeCanvasContent(fileContents);
            }
            return fileContents;
        }

        public override void GridLines_OnChecked()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).GridLines_OnChecked();
            }
        }

        public override void GridLines_OnUnChecked()
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).GridLines_OnUnChecked();
            }
        }

        public override double getCanvasHeight()
        {
            return ((CanvasControl)((TabItem)TabCtrl.Items[0]).Content).canvas.ActualHeight;
        }

        public override double getCanvasWidth()
        {
            return ((CanvasControl)((TabItem)TabCtrl.Items[0]).Content).canvas.ActualWidth;
        }

        /// <summary>
        /// Each tab gets its own brush, built from the four channels of color.
        /// </summary>
        public override void SetBackgroundCallback(Color color)
        {
            foreach (TabItem item in TabCtrl.Items)
            {
                ((CanvasControl)item.Content).CanvasBackground.Brush = new SolidColorBrush(
                    Color.FromArgb(color.A, color.R, color.G, color.B)
                    );
            }
        }

        public override void ClearCanvas()
        {
            TabCtrl.Items.Clear();
            //Set the dashboard canvas to be the drag/drop zone.
            _dashboard.containerControl = (ContainerControl)_dashboard.canvas;
            // The dashboard is notified only after containerControl is switched, so OnCreateCanvas
            // receives the dashboard canvas rather than this control.
            _dashboard.OnCreateCanvas(_dashboard.containerControl);
        }
    }
}
