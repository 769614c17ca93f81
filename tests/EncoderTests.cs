using System;
using System.Threading.Tasks;
using Xunit;

namespace ShellComm.Tests
{
    public class EncoderTests : DeviceTest
    {
        [Fact]
        public async Task ReadsThePositionAndItsSsiWordThenPresetsIt()
        {
            uint powerOn = StandIn.Position;

            Assert.Equal(powerOn, await Device.GetPositionAsync());
            Assert.Equal(powerOn, Device.Position);
            // The SSI word is the position masked to the requested bit count, so it matches only
            // while the position fits in those bits.
            Assert.Equal(powerOn, await Device.GetSsiWordAsync());

            Assert.True(await Device.DoPresetAsync());
            Assert.Equal(0u, await Device.GetPositionAsync());
            Assert.Equal(0u, Device.Position);
        }

        [Fact]
        public async Task ReadsAGcnipRegisterAndNoneBeyondTheLast()
        {
            Assert.Equal(StandIn.Registers[26], await Device.ReadGcnipRegisterAsync(26));
            await Assert.ThrowsAsync<TimeoutException>(() => Device.ReadGcnipRegisterAsync(64));
        }
    }
}
