namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// If something wants to hook the tool this is it
    /// should be implemented by the properties "pages" for example
    /// </summary>
    public interface IToolHook
    {
        /// <summary>
        /// Handle a tool event. Not the full listener, just an event to hook onto!
        /// </summary>
        /// <param name="t">the tool</param>
        /// <param name="theEvent">the event</param>
        void ToolEvent(ToolSDK t, string theEvent);

        /// <summary>
        /// Hook the "show" menu
        /// </summary>
        /// <param name="t">the tool</param>
        /// <param name="menu">its menu</param>
        void ToolMenuShowing(ToolSDK t, System.Windows.Forms.ContextMenuStrip menu);
    }
}
