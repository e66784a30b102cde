/*
 * Contract for a dashboard element, covering its endpoints, text save and parse, a configuration
 * panel and its fields, size, and parameter updates from byte lists.
 */
using System.Collections.Generic;
using DataVisualizerLib.UI;
using System.Windows;

namespace DataVisualizerLib.Views.Dashboard
{
    public interface IDashboardElement
    {
        SourceUI GetSourceUI();
        SinkUI GetSinkUI();
        /// <summary>
        /// The parameter dictionary is optional and defaults to null.
        /// </summary>
        bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null);
        string Save();
        bool Parsing(string data, DashboardPanel dashboard);

        UIElement GetConfig();
        void EndpointVisible(bool visible);
		void UpdateStdConfig();
		void UpdateEditBoxes();

        uint GetConfigTop();
        uint GetConfigLeft();
        uint GetConfigWidth();
        uint GetConfigHeight();

        void SetWidth(double px);
        void SetHeight(double px);
        double GetWidth();
        double GetHeight();

        /// <summary>
        /// Takes two byte lists, one of parameters shared by elements and one of parameters for
        /// this element.
        /// </summary>
        void UpdateParams(List<byte> generalParameters, List<byte> specificParameters);


        void CleanUp();

        uint GetId();
    }
}
