using System;
using System.Threading.Tasks;
using ModularDevice;
using Xunit;

namespace ShellComm.Tests
{
    public class TunnelTests : DeviceTest
    {
        [Fact]
        public async Task ActivatesTheTunnelAndMitsubishiModeAndWritesTheHysteresis()
        {
            Assert.True(await Device.ActivateTunnelAsync());
            // ProductId must carry the remote product ID from the tunnel's reply.
            Assert.Equal(ModularDeviceStandIn.RemoteProductId, Device.ProductId);
            Assert.True(await Device.ActivateMitsubishiModeAsync());

            await Device.Set244xMHysteresisAsync(7, 9);
            var hysteresis = await Device.Get244xMHysteresisAsync();

            Assert.Equal(7, hysteresis.Tw28AbHysteresis);
            Assert.Equal(9, hysteresis.TurnDirHysteresis);
        }

        [Fact]
        public async Task HysteresisNeedsTheTunnelAndAValueUpTo31()
        {
            await Assert.ThrowsAsync<GEL211ModularDevice.CommandFailedException>(() => Device.Get244xMHysteresisAsync());

            await Device.ActivateTunnelAsync();
            await Assert.ThrowsAsync<ArgumentException>(() => Device.Set244xMHysteresisAsync(32, 0));

            Device.ResetDevice();
            await Assert.ThrowsAsync<GEL211ModularDevice.CommandFailedException>(() => Device.Get244xMHysteresisAsync());
        }
    }
}
