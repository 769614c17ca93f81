using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace ShellComm.Tests
{
    public class NetworkTests : DeviceTest
    {
        [Fact]
        public async Task WritesTheConfigurationAndReadsItAndTheStateBack()
        {
            var written = new GEL211ModularDevice.NetworkConfig
            {
                wifiLap = false,
                wifiChannel = 11,
                dhcpServer = false,
                dhcpClient = true,
                wifiSsid = "Shop floor",
                wifiPassphrase = "encoder-2024",
                ipAddress = "192.0.2.10",
                subnetMask = "255.255.255.0",
                gatewayIpAddress = "192.0.2.1"
            };

            await Device.SetNetworkConfigurationAsync(written);

            Assert.Equal(written, await Device.GetNetworkConfigurationAsync());
            Assert.Equal("not connected", (await Device.GetNetworkStateAsync()).state);

            await Device.SetWifiLapAsync(true);
            var state = await Device.GetNetworkStateAsync();
            Assert.Equal("access point", state.state);
            Assert.Equal(written.ipAddress, state.ipAddress);
        }

        [Fact]
        public async Task RefusesInvalidSettingsBeforeSendingThem()
        {
            // The copy taken before the calls lets the final comparison catch any setting that got
            // written.
            var before = new Dictionary<string, string>(StandIn.Network);

            await Assert.ThrowsAsync<ArgumentException>(() => Device.SetWifiChannelAsync(14));
            await Assert.ThrowsAsync<ArgumentException>(() => Device.SetWifiSsidAsync(""));
            await Assert.ThrowsAsync<ArgumentException>(() => Device.SetWifiPassphraseAsync("1234567"));
            await Assert.ThrowsAsync<ArgumentException>(() => Device.SetNetworkIpAddressAsync("192.0.2.300"));

            Assert.Equal(before, StandIn.Network);
        }
    }
}
