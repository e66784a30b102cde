/*
 * Reads a debug kit's identity and mode from a tool and switches that mode. On construction, and
 * again before a switch when the last read failed, it connects through the ToolSDK, sends a string
 * command through the context of the tool returned by the KnownTool delegate, and maps the parsed
 * JSON fields onto properties. Valid records whether the last read succeeded. A mode switch clears
 * Valid, so the next SwitchMode call reads the kit again.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    using System;
    using System.ComponentModel;
    using Teltarex.Studio.Services;
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

    public class KitModeProperties
    {
        public enum KitMode
        {
            [Description("Automatic kit mode selection during boot (use persisted setting)")]
            Auto,
            [Description("This enables drag and drop programming through the file system, in addition to normal debug.")]
            MassStorage,
            [Description("This enables the Teltarex Data Gateway Interface, which is used by the Data Visualizer and other data streaming programs.")]
            DGI,
        };

        public enum KitFlashArchitecture
        {
            Unknown,
            CortexM0P,
        };

        /// <summary>
        /// The constructor already talks to the tool, so both arguments must be usable here. A
        /// failed read only leaves Valid false.
        /// </summary>
        public KitModeProperties(ToolSDK t, Func<IKnownTool> c)
        {
            this.Tool = t;
            this.KnownTool = c;
            this.Valid = false;
            this.ReadAndParseProperties();
        }

        public ToolSDK Tool { get; set; }

        /// <summary>
        /// The delegate is called on every use, so each call sees whatever tool it returns at that
        /// moment.
        /// </summary>
        public Func<IKnownTool> KnownTool { get; private set; }

        public long TeltarexId { get; private set; }

        public string MbedId { get; private set; }

        public KitMode Mode { get; private set; }

        public bool Persistent { get; private set; }

        public bool Valid { get; private set; }

        public Uri MBedKitUri => this.GetMbedUri(this.MbedId);

        /// <summary>
        /// Returns null for a blank id or for the text "0000" or "ffff" in any case. Otherwise the
        /// id is followed by three fixed segments and appended to a base address.
        /// </summary>
        public Uri GetMbedUri(string mbedId)
        {
            if (string.IsNullOrWhiteSpace(mbedId))
            {
                return null;
            }

            if (mbedId.Equals("0000", StringComparison.InvariantCultureIgnoreCase) || mbedId.Equals("ffff", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            var baseUri = "http://mbed.org/device/?code=";
            var supportPack = "0101";
            var supportPN = "FFFFFFFF";
            var serialNumber = "FFFFFFFF";
            var uri = $"{mbedId}{supportPack}{supportPN}{serialNumber}";

            return new Uri(baseUri + uri);
        }

        public KitFlashArchitecture FlashArchitecture => this.GetFlashArchitecture(this.TeltarexId);

        private KitFlashArchitecture GetFlashArchitecture(long teltarexId)
        {
            // The architecture code is bits 8 to 15 of the id. For example, 0x0105 gives 1, which
            // is CortexM0P, and 0x2104 gives 0x21, which is Unknown.
            var flashArch = (teltarexId & 0xFF00) >> 8;

            switch (flashArch)
            {
                case 0x1:
                    return KitFlashArchitecture.CortexM0P;
            }

            return KitFlashArchitecture.Unknown;
        }

        /// <summary>
        /// Returns true only when the switch command was sent; the outcome is in status. Status
        /// stays null when the kit is already in the mode or is not on the USB list.
        /// </summary>
        public bool SwitchMode(KitMode newMode, bool persist, out IStatus status)
        {
            status = null;
            if (!this.Valid)
            {
                this.ReadAndParseProperties();
            }
            if (this.Mode == newMode)
            {
                return false;
            }

            if (!this.CanSwitchMode)
            {
                return false;
            }

            this.SwitchModeAction(newMode, persist, out status);

            return true;
        }

        public bool SwithcMode(KitMode newMode, bool persist)
        {
            IStatus status;
            return this.SwitchMode(newMode, persist, out status);
        }

        public bool CanSwitchMode
        {
            get
            {
                return this.KnownTool().IsOnUsbList;
            }
        }

        /// <summary>
        /// Leaves Valid false whatever the outcome. On a failed connect, status holds the connect
        /// result and no command is sent.
        /// </summary>
        public void SwitchModeAction(KitMode newMode, bool persist, out IStatus status)
        {
            this.Valid = false;
            this.Tool.ConnectWithStatus(out status);
            if (!status.IsOk())
            {
                this.Tool.Disconnect();
                return;
            }

            // The mode is sent as the enum's ordinal (Auto 0, MassStorage 1, DGI 2), which matches
            // the values ParseMbedMode reads back. The command's text result is ignored; only
            // status matters.
            var discard = this.KnownTool().ToolContext.GenericStringCommand($"set_mbed_kit_state mode={(int)newMode} persist={(persist ? 1 : 0)}", out status);
            this.Tool.Disconnect();
        }

        public bool SwitchModeAction(KitMode newMode, bool persist)
        {
            IStatus status;
            this.SwitchModeAction(newMode, persist, out status);
            return status.IsOk();
        }

        /// <summary>
        /// The finally block disconnects on every path, including the early returns. Those returns
        /// leave Valid unchanged.
        /// </summary>
        private void ReadAndParseProperties()
        {
            try
            {
                this.Tool.Connect();
                IStatus status;
                var result = this.KnownTool().ToolContext.GenericStringCommand("get_mbed_info", out status);

                if (result == null)
                {
                    return;
                }

                // A zero byte is appended before the text is parsed as a JSON sequence. Only the
                // first element is used, and it must be an object.
                result += "\0";
                var data = JSON.ParseSequence(System.Text.Encoding.Default.GetBytes(result))[0] as System.Collections.Generic.Dictionary<string, object>;

                if (data == null)
                {
                    return;
                }

                foreach (var entry in data)
                {
                    // Every value is cast to Int64. A value of any other type throws, and the
                    // catch block sets Valid false.
                    this.Set(entry.Key, (Int64)entry.Value);
                }

                this.Valid = true;
            }
            catch (Exception)
            {
                this.Valid = false;
            }
            finally
            {
                this.Tool.Disconnect();
            }
        }

        /// <summary>
        /// Unknown field names are ignored and return false.
        /// </summary>
        private bool Set(string field, Int64 value)
        {
            switch (field)
            {
                case "teltarex_id":
                    this.TeltarexId = value;
                    return true;

                case "mbed_id":
                    this.MbedId = ParseMbedId((UInt32)value);
                    return true;

                case "mbed_mode":
                    this.Mode = ParseMbedMode(value);
                    return true;

                case "mbed_mode_persistent":
                    this.Persistent = ParseMbedPersistentMode(value);
                    return true;
            }

            return false;
        }

        private static KitMode ParseMbedMode(Int64 value)
        {
            switch (value)
            {
                case 1:
                    return KitMode.MassStorage;
                case 2:
                    return KitMode.DGI;
                case 0:
                // Any unrecognised mode value falls back to Auto.
                default:
                    return KitMode.Auto;
            }
        }

        private static string ParseMbedId(UInt32 value)
        {
            // Zero and all-ones mean no id and become an empty string.
            if (value == 0xFFFFFFFF || value == 0x00000000)
            {
                return string.Empty;
            }

            var array = BitConverter.GetBytes(value);
            // Reversing on little-endian hosts puts the most significant byte first. For example,
            // 0x41424344 decodes to "ABCD".
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(array);
            }

            return System.Text.Encoding.Default.GetString(array);
        }

        private static bool ParseMbedPersistentMode(Int64 value)
        {
            return value != 0;
        }

        /// <summary>
        /// Each overload matches the name case-insensitively by lowercasing it and looking for
        /// "edbg" anywhere in it.
        /// </summary>
        public static bool ProbablySupportsMbed(TCF.Services.IToolContext ctx)
        {
            return ctx.GetName().ToLower().Contains("edbg");
        }

        public static bool ProbablySupportsMbed(ToolSDK sdk)
        {
            return sdk.GetName().ToLower().Contains("edbg");
        }

        public static bool ProbablySupportsMbed(string name)
        {
            return name.ToLower().Contains("edbg");
        }
    }
}
