using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModularDevice;
using Xunit;

namespace ShellComm.Tests
{
    public class CommandTests : DeviceTest
    {
        /// <summary>
        /// Collects each progress string in order, so the test can inspect the sequence and its
        /// last entry.
        /// </summary>
        private class Reports : List<string>, IProgress<string>
        {
            public void Report(string value) => Add(value);
        }

        [Fact]
        public async Task RunsAnyShellCommand()
        {
            string versionLine = "Software version: GEL211C " + ModularDeviceStandIn.SoftwareVersion;

            Assert.Equal("get_version\n" + versionLine, await Device.DoExecute("get_version"));
            Assert.Equal(versionLine, await Device.DoExecuteCleanResult("get_version"));
        }

        [Fact]
        public async Task UnknownCommandFailsAfterItsRetries()
        {
            await Assert.ThrowsAsync<GEL211ModularDevice.CommandFailedException>(() => Device.DoExecute("no_such_command", iRetries: 1));
        }

        [Fact]
        public async Task ListsAndUpgradesTheSensorFirmware()
        {
            Assert.Equal(new[] { "gel2444m_v1.bc", "gel2444m_v2.bc" }, await Device.GetAvailableUpgradeFilesAsync());

            var reports = new Reports();
            await Device.EncoderUpgrade("gel2444m_v1.bc", reports);
            // More than one distinct report shows that progress arrived in steps rather than as
            // one final line.
            Assert.True(reports.Distinct().Count() > 1);
            Assert.Contains("Upgrading gel2444m_v1.bc: 100%", reports.Last());

            await Assert.ThrowsAsync<GEL211ModularDevice.CommandFailedException>(() => Device.EncoderUpgrade("missing.bc", null));
        }

        [Fact]
        public async Task FeatureUnlockRefusesKeys()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => Device.FeatureUnlockAsync("0123"));
            await Assert.ThrowsAsync<GEL211ModularDevice.InvalidKeySignatureException>(() => Device.FeatureUnlockAsync(new string('0', 64)));
        }
    }
}
