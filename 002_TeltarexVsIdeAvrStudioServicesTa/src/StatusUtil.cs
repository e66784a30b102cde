using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// Factory helpers for status objects. Every status built here carries the same code, 20000, so
    /// callers tell statuses apart by severity, response and message.
    /// </summary>
    public static class StatusUtil
    {
        /// <summary>
        /// creates an error status
        /// </summary>
        public static IStatus CreateErrorStatus(string errorMessage, System.Exception exception)
        {
            return new Status(20000, StatusSeverity.Error, errorMessage, exception);
        }

        /// <summary>
        /// creates an error status
        /// </summary>
        public static IStatus CreateErrorStatus(string errorMessage)
        {
            return CreateStatus(StatusSeverity.Error, errorMessage);
        }

        /// <summary>
        /// creates a warning status
        /// </summary>
        public static IStatus CreateWarningStatus(string warningMessage)
        {
            return CreateStatus(StatusSeverity.Warning, warningMessage);
        }

        /// <summary>
        /// creates an info status
        /// </summary>
        public static IStatus CreateInfoStatus(string infoMessage)
        {
            return CreateStatus(StatusSeverity.Info, infoMessage);
        }

        /// <summary>
        /// This builds the status from a cancel response rather than a severity, unlike the other
        /// helpers.
        /// </summary>
        public static IStatus CreateCancelStatus(string cancelMessage)
        {
            return new Status(20000, StatusResponse.Cancel, cancelMessage);
        }

        /// <summary>
        /// creates a status
        /// </summary>
        public static IStatus CreateStatus(StatusSeverity statusSeverity, string statusMessage)
        {
            return new Status(20000, statusSeverity, statusMessage);
        }

    }
}
