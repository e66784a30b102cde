namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol {

    /**
     * IErrorReportConstants defines standard error report properties.
     *
     * Notes:
     * Error code is stored in "Code" properties as numeric TCF_ERROR_* constants.
     * Target specific error codes should be reported as text.
     * Absence of "Code" property signifies successful operation.
     */
    public sealed class IErrorReportConstants {

        /**
         * Type: number/string
         * Error code.
         */
        public const string ERROR_CODE = "Code";

        /**
         * Type: number
         * Time stamp - millisecond time.
         * Optional.
         */
        public const string ERROR_TIME = "Time";

        /**
         * Type: string
         * Path to service that reported the error.
         * Abstract service name (not service ID).
         * Optional.
         */
        public const string ERROR_SERVICE = "Service";

        /**
         * Type: string
         * Human readable error message.
         * Templates are language specific.
         * Optional - can be derived from error code and locateability data.
         */
        public const string ERROR_FORMAT = "Format";

        /**
         * Type: map of objects
         * Parameters for token substitution in Format field.
         * Optional.
         */
        public const string ERROR_PARAMS = "Params";

        /**
         * Type: number
         * Severity of the report.
         * One of SEVERITY_*.
         * Optional - default is SEVERITY_ERROR.
         */
        public const string ERROR_SEVERITY = "Severity";

        /**
         * Type: number/string
         * Alternative error code.
         * Optional.
         */
        public const string ERROR_ALT_CODE = "AltCode";

        /**
         * Type: string
         * Domain of origin for the alternative error code.
         * Optional.
         */
        public const string ERROR_ALT_ORG = "AltOrg";

        /**
         * Type: object
         * Error report about a problem that caused this error.
         * Optional.
         */
        public const string ERROR_CAUSED_BY = "CausedBy";

        // Severity codes

        /**
         * Error severity code.
         */
        public const int SEVERITY_ERROR = 0x00;

        /**
         * Warning severity code.
         */
        public const int SEVERITY_WARNING = 0x01;

        /**
         * Fatal error severity code.
         */
        public const int SEVERITY_FATAL = 0x02;

        // Error codes:

        /**
         * Minimum value of a standard error code.
         */
        public const int CODE_STD_MIN = 0x00000;

        /**
         * Maximum value of a standard error code.
         */
        public const int CODE_STD_MAX = 0x0ffff;

        /**
         * Minimum value of a service specific error code.
         */
        public const int CODE_SERVICE_SPECIFIC_MIN = 0x10000;

        /**
         * Maximum value of a service specific error code.
         */
        public const int CODE_SERVICE_SPECIFIC_MAX = 0x1ffff;

        /**
         * Minimum value of a reserved error code.
         */
        public const int CODE_RESERVED_MIN = 0x20000;

        /**
         * Maximum value of a reserved error code.
         */
        public const int CODE_RESERVED_MAX = 0x2ffff;

        // Standard error code constants:

        /**
         * Generic error code is used when error code cannot be specified more precisely.
         * Details should be provided in format string or alternative code fields.
         */
        public const int TCF_ERROR_OTHER = 0x001;

        /**
         * Error code to report JSON data encoding errors.
         */
        public const int TCF_ERROR_JSON_SYNTAX = 0x002;

        /**
         * Error code to report errors in data exchange, such as unknown message types,
         * unknown service commands, wrong count or type of command arguments, etc.
         */
        public const int TCF_ERROR_PROTOCOL = 0x003;

        /**
         * Error code to report buffer overflows.
         */
        public const int TCF_ERROR_BUFFER_OVERFLOW = 0x004;

        /**
         * Error code to report that some operation could not be executed because
         * the channel is closed.  This error code also used to report communication
         * problems.
         */
        public const int TCF_ERROR_CHANNEL_CLOSED = 0x005;

        /**
         * Error code to report that a command was cancelled by TCF.CMD_CANCEL request.
         */
        public const int TCF_ERROR_COMMAND_CANCELLED = 0x006;

        /**
         * Error code to report unknown peer ID. Peer attributes are not available.
         */
        public const int TCF_ERROR_UNKNOWN_PEER = 0x007;

        /// <summary>
        /// The codes below continue the standard range in order; each value is fixed by the
        /// protocol, so do not renumber.
        /// </summary>
        public const int TCF_ERROR_BASE64 = 0x008;

        public const int TCF_ERROR_EOF = 0x009;

        public const int TCF_ERROR_ALREADY_STOPPED = 0x00a;

        public const int TCF_ERROR_ALREADY_EXITED = 0x00b;

        public const int TCF_ERROR_ALREADY_RUNNING = 0x00c;

        public const int TCF_ERROR_ALREADY_ATTACHED = 0x00d;

        public const int TCF_ERROR_IS_RUNNING = 0x00e;

        public const int TCF_ERROR_INV_DATA_SIZE = 0x00f;

        public const int TCF_ERROR_INV_CONTEXT = 0x010;

        public const int TCF_ERROR_INV_ADDRESS = 0x011;

        public const int TCF_ERROR_INV_EXPRESSION = 0x012;

        public const int TCF_ERROR_INV_FORMAT = 0x013;

        public const int TCF_ERROR_INV_NUMBER = 0x014;

        public const int TCF_ERROR_INV_DWARF = 0x015;

        public const int TCF_ERROR_SYM_NOT_FOUND = 0x016;

        public const int TCF_ERROR_UNSUPPORTED = 0x017;

        public const int TCF_ERROR_INV_DATA_TYPE = 0x018;

        public const int TCF_ERROR_INV_COMMAND = 0x019;
    }
}
