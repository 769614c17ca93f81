using System.IO;
using System.Threading.Tasks;
using ModularDevice;
using Xunit;

namespace ShellComm.Tests
{
    public class OpenTests : DeviceTest
    {
        [Fact]
        public async Task OpensByPortNameAndReadsTheSoftwareVersion()
        {
            Assert.Equal(ModularDeviceStandIn.SoftwareVersion, await Device.GetSoftwareVersionAsync());
        }

        [Fact]
        public async Task OpensOnAnExistingSerialPort()
        {
            // Closing the device the base class opened frees the link, so a second device can open
            // the same path.
            Device.Close();
            using (var device = new GEL211ModularDevice(new SerialPortAsync(LinkPath)))
            {
                await device.OpenAsync();
                Assert.Equal(ModularDeviceStandIn.SoftwareVersion, await device.GetSoftwareVersionAsync());
            }
        }

        [Fact]
        public async Task OpenWithoutPortNameThrows()
        {
            // A device built without a port name is expected to fail on open with IOException.
            await Assert.ThrowsAsync<IOException>(() => new GEL211ModularDevice().OpenAsync());
        }

        [Fact]
        public void ListsNoPortWhereNoDeviceIsPlugged()
        {
            Assert.Empty(GEL211ModularDevice.GetPortNames());
        }
    }

    public class IdentityTests : DeviceTest
    {
        [Fact]
        public async Task ReadsTheHardwareCoding()
        {
            var coding = await Device.GetHardwareCodingAsync();

            Assert.Equal(ModularDeviceStandIn.CommunicationModule, coding.CommunicationModule);
            Assert.Equal(ModularDeviceStandIn.CommunicationModuleValue, coding.CommunicationModuleValue);
            Assert.Equal(ModularDeviceStandIn.InputModule, coding.InputModule);
            Assert.Equal(ModularDeviceStandIn.InputModuleValue, coding.InputModuleValue);
        }

        [Fact]
        public async Task ReadsTheProductionInfo()
        {
            var info = await Device.GetProductionInfoAsync();

            Assert.True(info.ConfigurationValid);
            Assert.False(info.Tampered);
            Assert.Equal(ModularDeviceStandIn.SerialNumber, info.SerialNumber);
            Assert.Equal(ModularDeviceStandIn.TypeCode, info.TypeCode);
        }

        [Fact]
        public async Task ReadsAllFeatureBytes()
        {
            Assert.Equal(StandIn.Features, await Device.GetFeaturesAsync());
        }
    }
}
