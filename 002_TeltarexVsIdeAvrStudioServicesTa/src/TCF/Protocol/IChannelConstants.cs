namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol {
    /**
     * IChannelConstants defines channel state codes.
     */
    public sealed class IChannelConstants {

        /**
         * Channel state - no link established.
         */
        public const int STATE_OPENING = 0;

        /**
         * Channel state - open.
         */
        public const int STATE_OPEN = 1;

        /**
         * Channel state - closed.
         */
        public const int STATE_CLOSED = 2;
    }
}
