/*
 * Tests how a Target with no tool takes a part from a tool's error message and how it validates an
 * interface and device pair. It uses an in-memory list of two ATmega parts. Devices looks parts up
 * in that list by name, signature or JTAG ID. DeviceEntry carries just those three values, a fixed
 * family and architecture, and empty or null for the rest. TargetFor builds a fresh target for
 * each check and selects its device by name.
 */
using System.Collections.Generic;
using System.Linq;
using Teltarex.Studio.Extensibility.Toolchain;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService;
using Xunit;

namespace Tests.Targets
{
    public class TargetDeviceTests
    {
        /// <summary>
        /// The ATmega328P has JTAG ID 0, which GetDeviceFromJtagId never matches, so only the
        /// ATmega1284P can be found by JTAG ID.
        /// </summary>
        private static readonly Devices devices = new Devices(
            new DeviceEntry("ATmega328P", 0x1E950F, 0),
            new DeviceEntry("ATmega1284P", 0x1E9705, 0x0970503F));

        private static Target TargetFor(string deviceName)
        {
            // No tool: the target makes one without a peer, as for a tool not reached yet.
            var target = new Target(null, null, null, null, null, null, devices);
            target.Device = devices.GetDeviceFromName(deviceName);
            return target;
        }

        [Fact]
        public void SignatureInTheToolsMessageNamesThePartFound()
        {
            string found;

            // 0x4970503F differs from the stored 0x0970503F only in its top four bits, and the
            // test expects it to match the selected ATmega1284P anyway.
            Assert.True(TargetFor("ATmega1284P").DoesSignatureMatch("Unexpected JTAG ID 0x4970503F read", out found));
            Assert.Equal("ATmega1284P", found);

            // 0x001E950F is the ATmega328P's signature, not the selected part's, so the result is
            // false but found still names the part that was read.
            Assert.False(TargetFor("ATmega1284P").DoesSignatureMatch("Unexpected signature 0x001E950F", out found));
            Assert.Equal("ATmega328P", found);

            // 0x001E9999 matches no entry, so no part is named.
            Assert.False(TargetFor("ATmega328P").DoesSignatureMatch("Unexpected signature 0x001E9999", out found));
            Assert.Null(found);
        }

        [Fact]
        public void DeviceAndInterfaceAreCheckedBeforeASession()
        {
            Target target = TargetFor("ATmega328P");

            Assert.True(target.ValidateInterfaceAndDevice("ISP", "ATmega328P").IsOk());
            // A null interface still passes when the device is known.
            Assert.True(target.ValidateInterfaceAndDevice(null, "ATmega328P").IsOk());
            Assert.False(target.ValidateInterfaceAndDevice("ISP", "ATnone").IsOk());
            // An interface name that is not recognised fails even with a known device.
            Assert.False(target.ValidateInterfaceAndDevice("SPI-ish", "ATmega328P").IsOk());
            Assert.False(target.ValidateInterfaceAndDevice("ISP", "").IsOk());
        }

        private class Devices : IDeviceInfoService
        {
            private readonly DeviceEntry[] entries;

            public Devices(params DeviceEntry[] entries)
            {
                this.entries = entries;
            }

            public IDevice GetDeviceFromName(string deviceName)
            {
                // FirstOrDefault gives null for an unknown name, as for ATnone or the empty
                // string.
                return entries.FirstOrDefault(d => d.Name == deviceName);
            }

            public IDevice GetDeviceFromDeviceId(uint signature)
            {
                return entries.FirstOrDefault(d => d.Signature == signature);
            }

            public IDevice GetDeviceFromJtagId(uint jtagId)
            {
                // The zero test keeps entries without a JTAG ID from matching an ID of 0.
                return entries.FirstOrDefault(d => d.JtagId != 0 && d.JtagId == jtagId);
            }

            public Platforms GetPlatform(string deviceName)
            {
                return Platforms.AVR;
            }
        }

        private class DeviceEntry : IDevice
        {
            public DeviceEntry(string name, uint signature, uint jtagId)
            {
                Name = name;
                Signature = signature;
                JtagId = jtagId;
            }

            public uint Signature { get; private set; }
            public uint JtagId { get; private set; }
            public string Name { get; private set; }
            public string Family { get { return "ATmega"; } }
            public string Architecture { get { return "AVR8"; } }
            /// <summary>
            /// Each read returns a new empty list, while the members below return null.
            /// </summary>
            public IList<IVariant> Variants { get { return new List<IVariant>(); } }
            public IEnumerable<IPropertyGroup> PropertyGroups { get { return null; } }
            public IAddressSpace GetAddressSpace(string addressSpaceName) { return null; }
            public IList<IMemorySegment> GetAddressSpaceSegmentsMerged(string addressSpaceName, string segmentType) { return null; }
            public IList<IRegisterGroup> GetRegister(string groupName) { return null; }
            public IEnumerable<IRegisterGroup> GetFuses() { return null; }
        }
    }
}
