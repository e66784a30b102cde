namespace DataVisualizerLib.Properties {
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources() {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new ResourceManager("DataVisualizerLib.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static Bitmap Button {
            get {
                return GetBitmap("Button");
            }
        }

        internal static Bitmap Checkbox {
            get {
                return GetBitmap("Checkbox");
            }
        }

        internal static Bitmap Graph {
            get {
                return GetBitmap("Graph");
            }
        }

        internal static Bitmap Label {
            get {
                return GetBitmap("Label");
            }
        }

        internal static Bitmap Pie {
            get {
                return GetBitmap("Pie");
            }
        }

        internal static Bitmap ProgressBar {
            get {
                return GetBitmap("ProgressBar");
            }
        }

        internal static Bitmap RadioGroup {
            get {
                return GetBitmap("RadioGroup");
            }
        }

        internal static Bitmap Rectangle {
            get {
                return GetBitmap("Rectangle");
            }
        }

        internal static Bitmap SegmentDisplay {
            get {
                return GetBitmap("SegmentDisplay");
            }
        }

        internal static Bitmap Signal {
            get {
                return GetBitmap("Signal");
            }
        }

        internal static Bitmap Slider {
            get {
                return GetBitmap("Slider");
            }
        }

        internal static Bitmap Table {
            get {
                return GetBitmap("Table");
            }
        }

        internal static Bitmap Textbox {
            get {
                return GetBitmap("Textbox");
            }
        }

        private static Bitmap GetBitmap(string name) {
            return (Bitmap)ResourceManager.GetObject(name, resourceCulture);
        }
    }
}
