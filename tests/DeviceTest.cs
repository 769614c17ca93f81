using System;
using System.IO;
using ModularDevice;
using Xunit;

// The library waits only 100 to 5000 ms for replies, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShellComm.Tests
{
    /// <summary>
    /// Starts the device stand-in on the test class's own link path and opens the device on it.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected readonly string LinkPath;
        protected readonly ModularDeviceStandIn StandIn;
        protected readonly GEL211ModularDevice Device;

        protected DeviceTest()
        {
            LinkPath = Path.Combine(Path.GetTempPath(), "gel211-" + GetType().Name);
            StandIn = new ModularDeviceStandIn(LinkPath);
            Device = new GEL211ModularDevice(LinkPath);
            Device.OpenAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Device.Dispose();
            StandIn.Dispose();
        }
    }
}
