namespace DataVisualizerLib.Endpoints {
    using DataVisualizerLib.UI;

    public class Coupler {
        /// <summary>
        /// Order matters: the source records the sink first, then any earlier source loses it, and
        /// only then does the sink point at the new source. A null on either side does nothing.
        /// </summary>
        public static void Couple(SourceUI source, SinkUI sink) {
            if (source == null || sink == null) {
                return;
            }

            source.AddSink(sink);

            if (sink.IsConnected) {
                sink.GetSource().RemoveSink(sink);
            }

            sink.Connect(source);
        }

        /// <summary>
        /// The sink is left with no source.
        /// </summary>
        public static void Decouple(SourceUI source, SinkUI sink) {
            if (source == null || sink == null) {
                return;
            }

            source.RemoveSink(sink);
            sink.Connect(null);
        }
    }
}
