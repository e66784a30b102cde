/*
 * Exception type whose only constructor passes a message and inner cause on to System.Exception.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF
{
    class ExecutionException : System.Exception
    {
        public ExecutionException (string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
