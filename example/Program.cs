/*
 * Prints the software version, hardware coding, production info and feature bytes of the device
 * opened on the port named by the first argument. Every query runs between OpenAsync and Close,
 * one awaited call after another.
 */
using System;
using System.Threading.Tasks;
using ShellComm;

namespace Example
{
    /// <summary>
    /// Opens the device on the port name given as the argument and prints what identifies it.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException before any port is
            // touched. The using block disposes the device even when a query throws.
            using (var device = new GEL211ModularDevice(args[0]))
            {
                await device.OpenAsync();

                Console.WriteLine("Software version: " + await device.GetSoftwareVersionAsync());
                var coding = await device.GetHardwareCodingAsync();
                // The x2 format pads to two lowercase hex digits, so a value of 3 prints as 0x03.
                Console.WriteLine($"Communication module: {coding.CommunicationModule} (0x{coding.CommunicationModuleValue:x2})");
                Console.WriteLine($"Input module: {coding.InputModule} (0x{coding.InputModuleValue:x2})");
                var info = await device.GetProductionInfoAsync();
                Console.WriteLine($"Configuration valid: {info.ConfigurationValid}, tampered: {info.Tampered}");
                Console.WriteLine($"Serial number: {info.SerialNumber}, type code: {info.TypeCode}");
                // BitConverter.ToString joins the bytes as hyphen-separated hex pairs, such as
                // 00-25-4A.
                Console.WriteLine("Features: " + BitConverter.ToString(await device.GetFeaturesAsync()));

                device.Close();
            }
        }
    }
}
