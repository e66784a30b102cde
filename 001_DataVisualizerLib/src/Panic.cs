/*
 * Keeps one static multicast delegate: handlers are combined on register and removed on
 * unregister, and Trigger invokes them in registration order with the message.
 */
namespace DataVisualizerLib
{
    /// <summary>
    /// Event notification system for when to stop library.
    /// </summary>
    internal static class Panic
    {
        public delegate void PanicActionDelegate(string msg);
        private static PanicActionDelegate _panicAction;
        public static void RegisterPanicAction(PanicActionDelegate panicAction)
        {
            _panicAction += panicAction;
        }
        public static void UnregisterPanicAction(PanicActionDelegate panicAction)
        {
            // Removing a handler that was never registered leaves the delegate unchanged.
            _panicAction -= panicAction;
        }
        public static void Trigger(string msg)
        {
            // The delegate is null when no handler is registered, so Trigger then does nothing.
            if (_panicAction != null)
            {
                _panicAction(msg);
            }
        }
    }
}
