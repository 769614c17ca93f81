// Stand-in for the GEL 211M modular device, a host that this machine lacks; not the device's firmware.
// It speaks the device's shell on a pseudo-terminal linked at the path it is given, so that the
// library opens that path with its real serial port. Start: ModularDevice <link path> [firmware folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ModularDevice
{
    public class ModularDeviceStandIn : IDisposable
    {
        public const string SoftwareVersion = "1.4.2";
        public const string CommunicationModule = "WLAN";
        public const uint CommunicationModuleValue = 0x21;
        public const string InputModule = "SSI";
        public const uint InputModuleValue = 0x03;
        public const uint SerialNumber = 2110457;
        public const string TypeCode = "GEL211C-W-SSI";
        public const string RemoteProductId = "GEL2444M";
        public const string MacAddress = "02:00:00:21:1a:07";

        public readonly byte[] Features = Enumerable.Range(0, 32).Select(i => (byte)(i * 37)).ToArray();
        public readonly uint[] Registers = Enumerable.Range(0, 64).Select(i => (uint)i * 0x01020304u).ToArray();
        public readonly Dictionary<string, string> Network = new Dictionary<string, string>
        {
            ["LAP"] = "1", ["CHANNEL"] = "6", ["DHCPSERVER"] = "1", ["DHCPCLIENT"] = "0", ["SSID"] = "GEL 211M",
            ["KEY"] = "passphrase", ["IP"] = "192.168.4.1", ["SUBNET"] = "255.255.255.0", ["GATEWAY"] = "192.168.4.1",
        };
        public uint Position = 48213;
        public bool TunnelUp { get; private set; }
        public bool MitsubishiMode { get; private set; }

        private int hysteresis = 2;
        private int turnDirHysteresis = 1;
        private readonly string linkPath;
        private readonly string firmwareFolder;
        private readonly FileStream master;
        private readonly SafeFileHandle slave;
        private readonly StringBuilder reply = new StringBuilder();

        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        public static void Main(string[] args)
        {
            using (new ModularDeviceStandIn(args[0], args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine(args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public ModularDeviceStandIn(string linkPath, string firmwareFolder = null)
        {
            this.linkPath = linkPath;
            this.firmwareFolder = firmwareFolder ?? Path.Combine(AppContext.BaseDirectory, "firmware", "sensor");

            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("Could not open a pseudo-terminal");
            string slaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
            // The slave side stays open, so the master never reads EIO while the host has it closed.
            slave = File.OpenHandle(slaveName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, slaveName);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            var line = new StringBuilder();
            try
            {
                for (int b; (b = master.ReadByte()) >= 0;)
                {
                    if (b == '\n')
                    {
                        Answer(line.ToString());
                        line.Clear();
                    }
                    else if (b != '\r')
                    {
                        line.Append((char)b);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        /// <summary>
        /// Echoes the line, runs it and ends the reply with "error: N" and the prompt.
        /// </summary>
        private void Answer(string line)
        {
            string name = line.Split(' ')[0];
            string argument = line.Substring(name.Length).Trim();
            reply.Append(line + "\n");

            if (name == "reset")
            {
                Flush();
                Thread.Sleep(300);
                TunnelUp = MitsubishiMode = false;
                reply.Append("GEL211C " + SoftwareVersion + " booted\n");
            }
            else if (line != "")
            {
                int echoLength = reply.Length;
                int code;
                try
                {
                    code = Run(name, argument);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    // A malformed argument gives no output.
                    reply.Length = echoLength;
                    code = -22;
                }
                reply.Append("error: " + code + "\n");
            }

            reply.Append("> ");
            Flush();
        }

        private int Run(string name, string argument)
        {
            string[] args = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (name)
            {
                case "get_version":
                    Line("Software version: GEL211C " + SoftwareVersion);
                    return 0;
                case "get_hw_code":
                    Line($"Communication module: {CommunicationModule} (0x{CommunicationModuleValue:x2})");
                    Line($"Input module: {InputModule} (0x{InputModuleValue:x2})");
                    return 0;
                case "get_lb_production":
                    Line("Configuration valid: 1");
                    Line("Tampered bit: 0");
                    Line("Serial number: " + SerialNumber);
                    Line("Type code: " + TypeCode);
                    return 0;
                case "get_lb_features":
                    for (int i = 0; i < Features.Length; i += 8)
                        Line(string.Join(" ", Features.Skip(i).Take(8).Select(b => $"0x{b:x2}")));
                    return 0;
                case "feature_unlock":
                    // No key is ever accepted: the stand-in can verify no signature.
                    return argument.Length == 64 ? -1500 : -22;
                case "gcnip_position":
                    Line("Position: " + Position);
                    return 0;
                case "gcnip_preset":
                    Position = uint.Parse(args[0]);
                    Line("Preset result: 0");
                    return 0;
                case "gcnip_read_register":
                    uint register = Convert.ToUInt32(args[0], 16);
                    Line($"Register {register} of GCNIP: 0x{Registers[register]:x8}");
                    return 0;
                case "ssi":
                    int bits = int.Parse(args[0]);
                    if (bits < 1 || bits > 32)
                        throw new FormatException();
                    uint word = (uint)(Position & ((1UL << bits) - 1));
                    Line($"SSI word: 0x{word:x} ({word})");
                    return 0;
                case "lb3_tunnel":
                    TunnelUp = true;
                    Line("Remote device product ID: " + RemoteProductId);
                    Line("LB3 tunnel connect result: 0");
                    return 0;
                case "mitsubishi":
                    MitsubishiMode = true;
                    return 0;
                case "244xm_hysteresis":
                    if (!TunnelUp)
                        return -116;
                    if (args.Length == 0)
                    {
                        Line($"Hysteresis: {hysteresis} ({(hysteresis == 0 ? "off" : "on")})");
                        Line("Turning direction hysteresis: " + turnDirHysteresis);
                        return 0;
                    }
                    int tw28AbHysteresis = int.Parse(args[0]), turnDir = int.Parse(args[1]);
                    if (tw28AbHysteresis < 0 || tw28AbHysteresis > 31 || turnDir < 0 || turnDir > 31)
                        return -2001;
                    hysteresis = tw28AbHysteresis;
                    turnDirHysteresis = turnDir;
                    return 0;
                case "get_network_config":
                    foreach (var setting in Network)
                        Line(setting.Key + "=" + setting.Value);
                    return 0;
                case "get_network_state":
                    bool accessPoint = Network["LAP"] == "1";
                    Line("Connection state: " + (accessPoint ? "access point" : "not connected"));
                    Line("MAC address: " + MacAddress);
                    Line("Device IP address: " + (accessPoint ? Network["IP"] : ""));
                    return 0;
                case "set_network_lap":
                    Network["LAP"] = Flag(args[0]);
                    return 0;
                case "set_network_channel":
                    Network["CHANNEL"] = uint.Parse(args[0]).ToString();
                    return 0;
                case "set_network_dhcp":
                    Network["DHCPSERVER"] = Flag(args[0]);
                    Network["DHCPCLIENT"] = Flag(args[1]);
                    return 0;
                case "set_network_ssid":
                    Network["SSID"] = argument.Trim('"');
                    return 0;
                case "set_network_key":
                    Network["KEY"] = argument.Trim('"');
                    return 0;
                case "set_network_ip":
                case "set_network_subnet":
                case "set_network_gateway":
                    Network[name.Substring("set_network_".Length).ToUpper()] = IPAddress.Parse(args[0]).ToString();
                    return 0;
                case "enc_upgrade":
                    return argument == "" ? ListFirmware() : Upgrade(argument);
                default:
                    Line(name + ": command not found");
                    return -38;
            }
        }

        private int ListFirmware()
        {
            Line("Usage: enc_upgrade <file>");
            // The reply names the folder /firmware/sensor, but the listed *.bc files come from
            // firmwareFolder on this host, which defaults to firmware/sensor under the program's
            // base directory. Upgrade maps that same prefix back onto firmwareFolder.
            Line("Files in /firmware/sensor:");
            foreach (string file in Directory.GetFiles(firmwareFolder, "*.bc").OrderBy(f => f))
                Line("  " + Path.GetFileName(file));
            return 0;
        }

        /// <summary>
        /// Reads the firmware file in chunks and reports the share done after each one.
        /// </summary>
        private int Upgrade(string argument)
        {
            string fileName = Path.GetFileName(argument);
            string path = Path.Combine(firmwareFolder, fileName);
            if (argument != "/firmware/sensor/" + fileName || !fileName.EndsWith(".bc") || !File.Exists(path))
                return -2;

            // The stub reads the file only to pace its reply and sends nothing to a sensor. It
            // writes one progress line per 16-byte chunk, 50 ms apart, so a 40-byte file reports
            // 40%, 80% and 100%, and an empty file reports nothing.
            using (var firmware = File.OpenRead(path))
            {
                var chunk = new byte[16];
                while (firmware.Read(chunk, 0, chunk.Length) > 0)
                {
                    Line($"Upgrading {fileName}: {firmware.Position * 100 / firmware.Length}%");
                    Flush();
                    Thread.Sleep(50);
                }
            }
            return 0;
        }

        private static string Flag(string value)
        {
            return value == "0" || value == "1" ? value : throw new FormatException();
        }

        private void Line(string text)
        {
            reply.Append(text + "\n");
        }

        private void Flush()
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply.ToString());
            master.Write(bytes, 0, bytes.Length);
            reply.Clear();
        }

        public void Dispose()
        {
            slave.Dispose();
            master.Dispose();
            File.Delete(linkPath);
        }
    }
}
