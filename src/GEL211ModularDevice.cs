/*
 * Drives a device over a serial port through a line-based text shell. Each public query sends one
 * command string through ShellProtocol and waits until the reply text matches a regular
 * expression. It then parses the captured groups into numbers, structs or strings, and wraps any
 * parse failure in UnexpectedResponseException. OpenAsync must run before any command, because it
 * opens the port and creates the ShellProtocol that every other method uses; BaudRate and Parity
 * are applied only at that point. Firmware status lines of the form "error: N" are turned into
 * booleans, typed exceptions or retries, and Dispose releases the serial port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;

namespace ShellComm
{
    /// <summary>
    /// Class for controlling a GEL 211M modular device via a serial port.  
    /// </summary>
    public class GEL211ModularDevice : IDisposable
    {
        /// <summary>
        /// Set once the first Dispose call has run, so a later call does nothing more.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Either handed in by a constructor or created in Open; shellProtocol exists only after
        /// Open, so every command method needs OpenAsync to have run first.
        /// </summary>
        private SerialPortAsync serialPort;
        private ShellProtocol shellProtocol;

        /// <summary>
        /// Must be non-null before OpenAsync, which refuses to open without it.
        /// </summary>
        public string PortName { get; protected set; }
        /// <summary>
        /// Filled only by a successful ActivateTunnelAsync; it becomes an empty string when the
        /// reply lacks the optional product ID line.
        /// </summary>
        public string ProductId { get; private set; }
        /// <summary>
        /// Cached copy of the last value parsed by GetPositionAsync; no other method updates it.
        /// </summary>
        public uint Position { get; private set; }

        /// <summary>
        /// Read only inside Open and copied onto the port there, so a change after opening does not
        /// reach the port.
        /// </summary>
        public int BaudRate = 115200;
        public System.IO.Ports.Parity Parity = System.IO.Ports.Parity.None;

        public GEL211ModularDevice() { }

        public GEL211ModularDevice(string portName) : this()
        {
            this.PortName = portName;
        }

        /// <summary>
        /// The injected port's name is copied so OpenAsync's null check passes, and Open reuses
        /// this port instead of creating one, though it still overwrites its BaudRate and Parity.
        /// </summary>
        public GEL211ModularDevice(SerialPortAsync serialPort) : this()
        {
            this.serialPort = serialPort;
            this.PortName = serialPort.PortName;
        }

        public async Task OpenAsync()
        {
            // Opening needs a port name; a SerialPortAsync passed in brings its own.
            if (PortName == null)
                throw new System.IO.IOException("Port name not specified!");

            // Opens synchronously and builds the shell protocol, so any port error surfaces here
            // before the probe below.
            Open(PortName);
            try
            {
                // Sends an empty command with a short wait and swallows every exception from it,
                // so OpenAsync succeeds whenever the port opens, whatever the device answers.
                await shellProtocol.SendAwaitResponseAsync("", 100);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Waits for any reply containing the demanded substring and turns a timeout into
        /// UnexpectedResponseException, so callers see one exception type for a missing answer.
        /// </summary>
        private async Task SendDemandResponseAsync(string command, string demandResponse)
        {
            try
            {
                await shellProtocol.SendAwaitResponseAsync(command, received => received.Contains(demandResponse));
            }
            catch (System.TimeoutException e)
            {
                throw new UnexpectedResponseException("Unexpected response: " + e.Message);
            }
        }

        private void Open(string portName)
        {
            // A port supplied through the constructor is kept; a new one is made from the name
            // only when none exists yet.
            if (serialPort == null)
                serialPort = new SerialPortAsync(portName);

            serialPort.BaudRate = BaudRate;
            serialPort.Parity = Parity;
            serialPort.Open();
            // A fresh ShellProtocol is built on every Open and bound to the current port.
            shellProtocol = new ShellProtocol(serialPort);
        }

        public void Close()
        {
            // Closes the port only; the object is not disposed and shellProtocol is kept.
            serialPort.Close();
        }

        /// <summary>
        /// Get a list of all available Ports
        /// </summary>
        /// <returns></returns>
        public static String[] GetPortNames()
        {
            // Collects every OS port name whose WMI serial-port entry has a matching caption, so
            // the result is a subset of SerialPort.GetPortNames.
            List<string> result = new List<string>();
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (var p in ports)
            {
                // Escapes backslashes and single quotes so the name can sit inside the quoted WQL
                // literal; a plain name such as COM3 passes through unchanged.
                string escapedPort = p.Replace("\\", "\\\\").Replace("'", "\\'");
                // Ports with no Win32_SerialPort entry return no objects and are skipped.
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort WHERE DeviceID='" + escapedPort + "'"))
                {
                    List<ManagementBaseObject> managementObjects = mos.Get().Cast<ManagementBaseObject>().ToList();
                    foreach (var port in managementObjects)
                    {
                        // A substring test on the caption; the port name is added once for each
                        // matching management object returned.
                        if (port["Caption"].ToString().Contains("GEL 211M"))
                        {
                            result.Add(p);
                        }
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Activates the daisy chain connection with a 2044x connected to the 
        /// modular device.
        /// </summary>
        /// <returns>true on success, false on error</returns>
        public async Task<bool> ActivateTunnelAsync()
        {
            // The product ID line is optional, and the result code may be negative; both must
            // precede the result line for the match to succeed.
            Regex r = new Regex(@"(Remote device product ID: (?'productid'.+)\n)?LB3 tunnel connect result: (?'result'-?\d+)");

            // The wait limit of 3000 is the longest of the simple queries apart from the
            // hysteresis commands, since the connect result comes back later than plain reads.
            string response = await shellProtocol.SendAwaitResponseAsync("lb3_tunnel", received => r.Match(received).Success, 3000);

            try
            {
                var match = r.Match(response);
                var resultValue = match.Groups["result"].Value;
                int result = Convert.ToInt32(resultValue);

                // Only a zero code counts as success and stores ProductId; any other number
                // returns false without throwing.
                if (result == 0)
                {
                    var productId = match.Groups["productid"].Value;
                    this.ProductId = productId;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Parse failures, such as a code too large for an int, are rethrown with the raw
                // reply included.
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Activates the Mitsubishi mode for the modular device.
        /// </summary>
        /// <returns>true on success, false on error</returns>
        public async Task<bool> ActivateMitsubishiModeAsync()
        {
            // Matches the first "error: N" line in the reply; the sign is optional.
            Regex r = new Regex(@"error: (-?\d+)");

            // Sends the mode command; the reply is accepted as soon as an error line appears.
            string response = await shellProtocol.SendAwaitResponseAsync("mitsubishi", received => r.Match(received).Success, 2000);

            try
            {
                var errorValue = r.Match(response).Groups[1].Value;
                int error = Convert.ToInt32(errorValue);

                // Zero means success; any other code yields false rather than an exception.
                if (error == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Reads the current position value.
        /// </summary>
        /// <returns>position value</returns>
        public async Task<uint> GetPositionAsync()
        {
            // Only unsigned digits match, so a negative position never satisfies the wait
            // predicate.
            Regex r = new Regex(@"Position: (\d+)");

            string response = await shellProtocol.SendAwaitResponseAsync("gcnip_position", received => r.Match(received).Success, 200);

            try
            {
                var positionValue = r.Match(response).Groups[1].Value;
                // A value above 4294967295 overflows here and is reported as
                // UnexpectedResponseException.
                uint position = Convert.ToUInt32(positionValue);
                Position = position;

                return position;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Filled by GetProductionInfoAsync, where a flag is true only when its digit is exactly 1.
        /// </summary>
        public struct ProductionInfo
        {
            public bool ConfigurationValid;
            public bool Tampered;
            public uint SerialNumber;
            public string TypeCode;
        }

        /// <summary>
        /// Holds the three text fields of GetNetworkStateAsync unparsed.
        /// </summary>
        public struct NetworkState
        {
            public string state;
            public string macAddress;
            public string ipAddress;
        }

        /// <summary>
        /// Read by GetNetworkConfigurationAsync and written field by field by
        /// SetNetworkConfigurationAsync, whose setters enforce channel 1 to 13, SSID length 1 to
        /// 32, passphrase length 8 to 63 and parseable IP strings.
        /// </summary>
        public struct NetworkConfig
        {
            public bool wifiLap;
            public uint wifiChannel;
            public bool dhcpServer;
            public bool dhcpClient;
            public string wifiSsid;
            public string wifiPassphrase;
            public string ipAddress;
            public string subnetMask;
            public string gatewayIpAddress;
        }

        /// <summary>
        /// Goes to a known position. Position value can be retrieved by GetPositionAsync()
        /// </summary>
        /// <returns>true on success</returns>
        public async Task<bool> DoPresetAsync()
        {
            Regex r = new Regex(@"Preset result: (-?\d+)");

            // Always sends the fixed argument 0 with the preset command.
            string response = await shellProtocol.SendAwaitResponseAsync("gcnip_preset 0", received => r.Match(received).Success, 500);

            try
            {
                var resultValue = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(resultValue);

                // Zero is success; any other code returns false.
                if (result == 0)
                {
                    return true;
                }
                else return false;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Generic runner: sends any command line and returns its output text when the trailing
        /// status code is zero or positive. Negative codes, timeouts and cancellations are retried
        /// up to iRetries more times, so the default of 5 allows six attempts in total.
        /// </summary>
        public async Task<string> DoExecute(string commandline, int iRetries = 5)
        {
            Console.WriteLine(commandline);
            // Singleline lets the dot cross newlines, so group 1 greedily takes everything before
            // the last "\nerror: N\n"; for "a\nb\nerror: 0\n" it is "a\nb" and group 2 is 0.
            Regex r = new Regex(@"(.*)\nerror: (\-?\d+)\n", RegexOptions.Multiline | RegexOptions.Singleline);

            string response = "";

            try
            {
                // Assigned inside the try so the parse-failure message below can include whatever
                // reply arrived.
                response = await shellProtocol.SendAwaitResponseAsync(commandline, received => r.Match(received).Success, 1000);

                var match = r.Match(response);
                var result = Convert.ToInt32(match.Groups[2].Value);
                Console.WriteLine(" => " + result.ToString());

                // Positive codes count as success too, not only zero.
                if (result >= 0)
                {
                    // Only newline characters are trimmed from the ends, so a leading or trailing
                    // carriage return stays in the result.
                    return match.Groups[1].Value.Trim(new char[] { '\n' });
                }
                else
                {
                    if (iRetries > 0)
                    {
                        Console.WriteLine(response);
                        Console.WriteLine("Retry!");
                        // Thread.Sleep blocks the calling thread for 500 between attempts rather
                        // than yielding.
                        Thread.Sleep(500);
                        return await DoExecute(commandline, iRetries - 1);
                    }
                    // Raised once retries are exhausted; the catch filter below lets this type
                    // pass through unwrapped.
                    throw new CommandFailedException(response);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Exception!");

                if (iRetries > 0)
                {
                    Console.WriteLine("Retry!");
                    Thread.Sleep(500);
                    return await DoExecute(commandline, iRetries - 1);
                }
                // After the last retry the original cancellation is rethrown unchanged.
                throw;
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Exception!");

                if (iRetries > 0)
                {
                    Console.WriteLine("Retry!");
                    Thread.Sleep(500);
                    return await DoExecute(commandline, iRetries - 1);
                }
                // After the last retry the timeout propagates unchanged.
                throw;
            }
            catch (Exception e) when (!(e is CommandFailedException))
            {
                Console.WriteLine(" => Exception");
                // Any other failure, such as an unparsable code, is wrapped with the reply text
                // received so far.
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Runs DoExecute with the same retry count and drops the first line of its output, e.g.
        /// "x\nA\nB" becomes "A\r\nB".
        /// </summary>
        public async Task<string> DoExecuteCleanResult(string commandline, int iRetries = 5)
        {
            string response = await DoExecute(commandline, iRetries);
            // Splits on any of the three newline styles and keeps empty lines so the line count
            // stays exact.
            string[] lines = response.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var linesList = new List<string>(lines);
            // An empty output still splits into one empty line, so this removal never fails and
            // the result is an empty string.
            linesList.RemoveAt(0);

            return string.Join("\r\n", linesList.ToArray());
        }

        /// <summary>
        /// Read value of GCNIP register
        /// </summary>
        /// <returns>value read from register</returns>
        public async Task<uint> ReadGcnipRegisterAsync(uint register)
        {
            // Group 1 echoes the register number and is not used; group 2 holds the hex value
            // without its 0x prefix.
            Regex r = new Regex(@"Register (\d+) of GCNIP: 0x(\S+)");

            // The register number is sent in lowercase hex without a prefix, so register 26
            // becomes "gcnip_read_register 1a".
            string response = await shellProtocol.SendAwaitResponseAsync("gcnip_read_register " + register.ToString("x"), received => r.Match(received).Success, 200);

            try
            {
                var resultValue = r.Match(response).Groups[2].Value;
                // Parsed as hex, so "FF" yields 255; more than eight hex digits overflow and are
                // wrapped below.
                uint result = uint.Parse(resultValue, System.Globalization.NumberStyles.HexNumber);

                return result;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Get software version
        /// </summary>
        /// <returns>Software version string</returns>
        public async Task<string> GetSoftwareVersionAsync()
        {
            // Takes the single token after the fixed prefix and needs the line to end with a
            // newline before the wait completes.
            Regex r = new Regex(@"Software version: GEL211C (\S+)\n");

            string response = await shellProtocol.SendAwaitResponseAsync("get_version", received => r.Match(received).Success, 200);

            try
            {
                // Returns the captured token as text without further parsing.
                return r.Match(response).Groups[1].Value;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// The names are kept as text and the values as numbers parsed from the hex in parentheses.
        /// </summary>
        public struct HardwareCoding
        {
            public string CommunicationModule;
            public string InputModule;
            public uint CommunicationModuleValue;
            public uint InputModuleValue;
        }

        /// <summary>
        /// Get hardware coding
        /// </summary>
        /// <returns>Communication and input module coding</returns>
        public async Task<HardwareCoding> GetHardwareCodingAsync()
        {
            // Expects the communication module line immediately followed by the input module line,
            // each in the form name (0xHEX).
            Regex r = new Regex(@"Communication module: (\S+) \(0x(\S+)\)\nInput module: (\S+) \(0x(\S+)\)");

            string response = await shellProtocol.SendAwaitResponseAsync("get_hw_code", received => r.Match(received).Success, 200);

            try
            {

                // The regex runs again for each field; each run sees the same reply and gives the
                // same match.
                HardwareCoding hardwareCoding = new HardwareCoding
                {
                    CommunicationModule = r.Match(response).Groups[1].Value,
                    CommunicationModuleValue = uint.Parse(r.Match(response).Groups[2].Value, System.Globalization.NumberStyles.HexNumber),
                    InputModule = r.Match(response).Groups[3].Value,
                    InputModuleValue = uint.Parse(r.Match(response).Groups[4].Value, System.Globalization.NumberStyles.HexNumber)
                };

                return hardwareCoding;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Get production info
        /// </summary>
        /// <returns>Production info</returns>
        public async Task<ProductionInfo> GetProductionInfoAsync()
        {
            // Serial number and type code may be empty and still match, but an empty serial number
            // then fails uint.Parse and becomes UnexpectedResponseException.
            Regex r = new Regex(@"Configuration valid: (\d)\nTampered bit: (\d)\nSerial number: (\d*)\nType code: (\S*)");

            string response = await shellProtocol.SendAwaitResponseAsync("get_lb_production", received => r.Match(received).Success, 200);

            try
            {
                ProductionInfo info = new ProductionInfo
                {
                    ConfigurationValid = r.Match(response).Groups[1].Value == "1",
                    Tampered = r.Match(response).Groups[2].Value == "1",
                    SerialNumber = uint.Parse(r.Match(response).Groups[3].Value),
                    TypeCode = r.Match(response).Groups[4].Value
                };

                return info;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Get feature byte array
        /// </summary>
        /// <returns>32 byte array</returns>
        public async Task<byte[]> GetFeaturesAsync()
        {
            // Every "0x" token in the reply is one feature byte.
            Regex r = new Regex(@"0x(\S+)");

            // The wait ends only when the reply holds exactly 32 hex tokens, matching the size of
            // the array filled below.
            string response = await shellProtocol.SendAwaitResponseAsync("get_lb_features", received => r.Matches(received).Count == 32, 200);

            var matches = r.Matches(response);
            int i = 0;

            try
            {
                byte[] features = new byte[32];

                foreach (Match match in matches)
                {
                    var hexValue = match.Groups[1].Value;
                    // Each token is parsed in base 16, so "A5" gives 165; a token larger than a
                    // byte fails and is wrapped below.
                    features[i++] = Convert.ToByte(hexValue, 16);
                }

                return features;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        /// <summary>
        /// Thrown by the parsing methods with the raw reply in its message; the protected
        /// constructor supports the serialization pattern marked by the attribute.
        /// </summary>
        [Serializable]
        public class UnexpectedResponseException : Exception
        {
            public UnexpectedResponseException() { }

            public UnexpectedResponseException(string message) : base(message) { }

            public UnexpectedResponseException(string message, Exception inner) : base(message, inner) { }

            protected UnexpectedResponseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }

        /// <summary>
        /// Thrown by FeatureUnlockAsync for firmware code -1500.
        /// </summary>
        [Serializable]
        public class InvalidKeySignatureException : Exception
        {
            public InvalidKeySignatureException() { }

            public InvalidKeySignatureException(string message) : base(message) { }

            public InvalidKeySignatureException(string message, Exception inner) : base(message, inner) { }

            protected InvalidKeySignatureException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }

        /// <summary>
        /// Thrown by FeatureUnlockAsync for firmware code -1501.
        /// </summary>
        [Serializable]
        public class KeyDeviceMismatchException : Exception
        {
            public KeyDeviceMismatchException() { }

            public KeyDeviceMismatchException(string message) : base(message) { }

            public KeyDeviceMismatchException(string message, Exception inner) : base(message, inner) { }

            protected KeyDeviceMismatchException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        }

        /// <summary>
        /// Carries the raw device output as its message; DoExecute and EncoderUpgrade raise it when
        /// a command reports failure.
        /// </summary>
        public class CommandFailedException : Exception
        {
            public CommandFailedException(string output) : base(output) { }
        }

        /// <summary>
        /// Activate feature by entering unlock key
        /// </summary>
        /// <returns>None</returns>
        public async Task FeatureUnlockAsync(string key)
        {
            Regex r = new Regex(@"error: (-?\d+)");

            // The key is appended as-is after a space; the wait of 2500 covers the signature check
            // on the device.
            string response = await shellProtocol.SendAwaitResponseAsync("feature_unlock " + key, received => r.Match(received).Success, 2500);

            int result;
            try
            {
                // Only the parse is guarded, so the exceptions thrown by the switch below are not
                // wrapped.
                result = int.Parse(r.Match(response).Groups[1].Value);
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }

            // Maps firmware codes to typed exceptions; codes other than the listed ones fall out
            // of the switch and the method returns without throwing.
            switch (result)
            {
                case 0x00:
                    return;
                case -22: // EINVAL
                    throw new ArgumentException("Invalid key length!");
                case -1500:
                    throw new InvalidKeySignatureException("Key signature could not be verified, probably tampered or not copied correctly!");
                case -1501:
                    throw new KeyDeviceMismatchException("Given key does not match device serial number!");
                case -1502:
                    throw new System.IO.IOException("Could not save feature byte(s)!");
            }
        }

        /// <summary>
        /// Sends the bit count in decimal, e.g. "ssi 32"; the reply gives the word in hex and
        /// decimal, and only the hex form is parsed.
        /// </summary>
        public async Task<uint> GetSsiWordAsync(uint bits = 32)
        {
            Regex r = new Regex(@"SSI word: 0x(\S+) \((\d+)\)");

            string response = await shellProtocol.SendAwaitResponseAsync("ssi " + bits.ToString(), received => r.Match(received).Success, 200);

            try
            {
                var resultValue = r.Match(response).Groups[1].Value;
                uint result = uint.Parse(resultValue, System.Globalization.NumberStyles.HexNumber);

                return result;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task<NetworkConfig> GetNetworkConfigurationAsync()
        {
            // All nine KEY=value lines must appear in this exact order and be followed by an error
            // line before the wait completes.
            Regex r = new Regex(@"LAP=(\d)\nCHANNEL=(\d*)\nDHCPSERVER=(\d)\nDHCPCLIENT=(\d)\nSSID=(.*)\nKEY=(.*)\nIP=(\S*)\nSUBNET=(\S*)\nGATEWAY=(\S*)\nerror: (-?\d+)\n");

            string response = await shellProtocol.SendAwaitResponseAsync("get_network_config", received => r.Match(received).Success, 200);

            try
            {
                NetworkConfig networkConfig = new NetworkConfig
                {
                    wifiLap = r.Match(response).Groups[1].Value == "1",
                    wifiChannel = uint.Parse(r.Match(response).Groups[2].Value),
                    dhcpServer = r.Match(response).Groups[3].Value == "1",
                    dhcpClient = r.Match(response).Groups[4].Value == "1",
                    wifiSsid = r.Match(response).Groups[5].Value,
                    wifiPassphrase = r.Match(response).Groups[6].Value,
                    ipAddress = r.Match(response).Groups[7].Value,
                    subnetMask = r.Match(response).Groups[8].Value,
                    gatewayIpAddress = r.Match(response).Groups[9].Value
                };

                return networkConfig;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task<List<String>> GetAvailableUpgradeFilesAsync()
        {
            Regex r = new Regex(@"  (.+\.bc)");

            // Uses the overload without a predicate or timeout, so the reply is whatever
            // ShellProtocol returns for that call.
            string response = await shellProtocol.SendAwaitResponseAsync("enc_upgrade");

            string[] lines = response.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            List<string> result = new List<String>();

            // Keeps only lines with two leading spaces and a name ending in .bc, so "  a.bc"
            // yields "a.bc"; nothing here can throw a parse error.
            foreach (string l in lines)
            {
                var m = r.Match(l);
                if (m.Success)
                {
                    result.Add(m.Groups[1].Value);
                }
            }

            return result;
        }

        public async Task<NetworkState> GetNetworkStateAsync()
        {
            // Connection state may contain spaces, while MAC and IP must be single tokens; the
            // trailing error line must be present for the match.
            Regex r = new Regex(@"Connection state: (.*)\nMAC address: (\S*)\nDevice IP address: (\S*)\nerror: (-?\d+)\n");

            string response = await shellProtocol.SendAwaitResponseAsync("get_network_state", received => r.Match(received).Success, 200);

            try
            {
                NetworkState networkState = new NetworkState
                {
                    state = r.Match(response).Groups[1].Value,
                    macAddress = r.Match(response).Groups[2].Value,
                    ipAddress = r.Match(response).Groups[3].Value
                };

                return networkState;
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetWifiChannelAsync(uint channel)
        {
            // Checked before anything is sent, so an out-of-range channel never reaches the
            // device.
            if (channel < 1 || channel > 13)
            {
                throw new ArgumentException("WIFI channel must be between 1 and 13.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            string response = await shellProtocol.SendAwaitResponseAsync("set_network_channel " + channel.ToString(), received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    // Thrown inside the try, but the catch filter excludes ArgumentException, so
                    // it reaches the caller unwrapped; every other failure becomes
                    // UnexpectedResponseException.
                    throw new ArgumentException("Could not set channel, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetWifiLapAsync(bool enableLap)
        {
            Regex r = new Regex(@"error: (-?\d+)");

            // The flag is sent as 1 or 0.
            string response = await shellProtocol.SendAwaitResponseAsync("set_network_lap " + (enableLap ? "1" : "0"), received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set LAP mode, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetWifiSsidAsync(string ssid)
        {
            // The length is checked locally before the command is built.
            if (ssid.Length == 0 || ssid.Length > 32)
            {
                throw new ArgumentException("SSID must be between 1 and 32 characters.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            // The SSID is wrapped in double quotes so that spaces stay inside one shell argument.
            string response = await shellProtocol.SendAwaitResponseAsync("set_network_ssid \"" + ssid + "\"", received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set WIFI SSID, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        private static bool CheckIPValid(string strIP)
        {
            // Accepts any string that IPAddress.TryParse accepts, which includes IPv6 forms as
            // well as dotted IPv4.
            return !string.IsNullOrEmpty(strIP) && IPAddress.TryParse(strIP, out _);
        }

        public async Task SetNetworkDhcpAsync(bool enableDhcpServer, bool enableDhcpClient)
        {
            Regex r = new Regex(@"error: (-?\d+)");

            // Both flags go in one command, server first, e.g. server on and client off gives
            // "set_network_dhcp 1 0".
            string response = await shellProtocol.SendAwaitResponseAsync("set_network_dhcp " + (enableDhcpServer ? "1 " : "0 ") + (enableDhcpClient ? "1" : "0"), received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set DHCP modes, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetWifiPassphraseAsync(string passphrase)
        {
            // Length is limited to 8 to 63 characters before anything is sent.
            if (passphrase.Length < 8 || passphrase.Length > 63)
            {
                throw new ArgumentException("Passphrase must be between 8 and 63 characters.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            // Quoted like the SSID so spaces stay part of the passphrase.
            string response = await shellProtocol.SendAwaitResponseAsync("set_network_key \"" + passphrase + "\"", received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set WIFI passphrase, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetNetworkIpAddressAsync(string ipAddress)
        {
            // Validated with CheckIPValid before sending, so the command gets only a string that
            // parses as an address.
            if (!CheckIPValid(ipAddress))
            {
                throw new ArgumentException("IP address is not valid.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            string response = await shellProtocol.SendAwaitResponseAsync("set_network_ip " + ipAddress, received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set IP address, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetNetworkGatewayIpAddressAsync(string ipAddress)
        {
            // Validated the same way as the device address before the command is sent.
            if (!CheckIPValid(ipAddress))
            {
                throw new ArgumentException("IP address is not valid.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            string response = await shellProtocol.SendAwaitResponseAsync("set_network_gateway " + ipAddress, received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set gateway IP address, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public async Task SetNetworkSubnetMaskAsync(string subnetMask)
        {
            // The mask only has to parse as an address; it is not checked for contiguous bits.
            if (!CheckIPValid(subnetMask))
            {
                throw new ArgumentException("Subnet mask is not valid.");
            }

            Regex r = new Regex(@"error: (-?\d+)");

            string response = await shellProtocol.SendAwaitResponseAsync("set_network_subnet " + subnetMask, received => r.Match(received).Success, 500);

            try
            {
                var value = r.Match(response).Groups[1].Value;
                int result = Convert.ToInt32(value);
                if (result != 0)
                {
                    throw new ArgumentException("Could not set subnet mask, error code " + result);
                }
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }
        }

        public void ResetDevice()
        {
            // Writes straight to the port, bypassing ShellProtocol, and waits for no reply.
            serialPort.Write("reset\n");
        }

        /// <summary>
        /// Applies the fields one command at a time in a fixed order; the first failure stops the
        /// rest, so the settings already sent stay applied on the device.
        /// </summary>
        public async Task SetNetworkConfigurationAsync(NetworkConfig networkConfig)
        {
            // Each setter runs its own validation only when reached, so a bad passphrase is
            // rejected only after LAP, channel, DHCP and SSID have been sent.
            await SetWifiLapAsync(networkConfig.wifiLap);
            await SetWifiChannelAsync(networkConfig.wifiChannel);
            await SetNetworkDhcpAsync(networkConfig.dhcpServer, networkConfig.dhcpClient);
            await SetWifiSsidAsync(networkConfig.wifiSsid);
            await SetWifiPassphraseAsync(networkConfig.wifiPassphrase);
            await SetNetworkIpAddressAsync(networkConfig.ipAddress);
            await SetNetworkSubnetMaskAsync(networkConfig.subnetMask);
            await SetNetworkGatewayIpAddressAsync(networkConfig.gatewayIpAddress);
        }

        public async Task EncoderUpgrade(string flashFile, IProgress<string> progress)
        {
            // Same pattern as DoExecute: the output runs up to the last status line, and group 2
            // holds the code.
            Regex r = new Regex(@"(.*)\nerror: (\-?\d+)\n", RegexOptions.Multiline | RegexOptions.Singleline);

            // The file name is appended to a fixed firmware directory path, and the command is
            // started as a long operation that is polled below.
            await shellProtocol.BeginLongOperationAsync("enc_upgrade /firmware/sensor/" + flashFile);

            ShellProtocol.LongOperationResult response;

            do
            {
                // Each poll checks whether the output so far contains the status line.
                response = await shellProtocol.PollLongOperationAsync(received => r.Match(received).Success);

                // Reports the output of every poll to the optional progress sink.
                progress?.Report(response.output);

                // Blocks the thread for 100 between polls.
                Thread.Sleep(100);

            } while (!response.successConditionMet);

            var match = r.Match(response.output);
            // The code is compared as text, so only a literal 0 counts as success.
            if (match.Groups[2].Value != "0")
                throw new CommandFailedException(response.output);

            // The final output is reported once more after success.
            progress?.Report(response.output);
        }


        #region IDisposable Support

        /// <summary>
        /// Releases the serial port only when called from Dispose; the flag makes repeated calls
        /// harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    serialPort?.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Disposes the managed port through the shared path above.
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Immutable pair of values filled from the hysteresis query or passed to the setter.
        /// </summary>
        public struct HysteresisConfiguration
        {
            public HysteresisConfiguration(int tw28AbHysteresis, int turnDirHysteresis)
            {
                Tw28AbHysteresis = tw28AbHysteresis;
                TurnDirHysteresis = turnDirHysteresis;
            }
            public int Tw28AbHysteresis { get; }
            public int TurnDirHysteresis { get; }
        }

        public async Task<HysteresisConfiguration> Get244xMHysteresisAsync()
        {
            // Both hysteresis lines are optional, so a reply holding only an error line still
            // matches; group 5 is always the status code.
            Regex r = new Regex(@"(Hysteresis: (\d+) \(\S+\)\n)?(Turning direction hysteresis: (\d+)\n)?error: (-?\d+)", RegexOptions.Multiline);

            string response = await shellProtocol.SendAwaitResponseAsync("244xm_hysteresis", received => r.Match(received).Success, 3000);
            int result;
            try
            {
                // Only the status code is parsed inside the try; the hysteresis values are parsed
                // after it.
                result = Convert.ToInt32(r.Match(response).Groups[5].Value);
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }


            if (result == 0)
            {
                var match = r.Match(response);

                var tw28Hysteresis = Convert.ToInt32(match.Groups[2].Value);
                // When the turning-direction line is absent, its group is empty and 65535 is used
                // instead.
                var turnDirHysteresis = match.Groups[4].Value != "" ? Convert.ToInt32(match.Groups[4].Value) : 65535;

                return new HysteresisConfiguration(tw28Hysteresis, turnDirHysteresis);
            }

            // A nonzero status code leads here with the code in the message.
            throw new CommandFailedException("Could not read settings. Error code: " + result);
        }

        public async Task Set244xMHysteresisAsync(int tw28Hysteresis, int turnDirHysteresis)
        {
            Regex r = new Regex(@"error: (-?\d+)");

            // Sends both values in decimal separated by a space; the wait of 5000 is the longest
            // used in this class.
            string response = await shellProtocol.SendAwaitResponseAsync("244xm_hysteresis " + tw28Hysteresis.ToString()
                 + " " + turnDirHysteresis.ToString(), received => r.Match(received).Success, 5000);

            int result;
            try
            {
                result = int.Parse(r.Match(response).Groups[1].Value);
            }
            catch (Exception e)
            {
                throw new UnexpectedResponseException("Could not parse: " + response, e);
            }

            // Known codes get specific exceptions: -2001 is a parameter outside 0 to 31, -2006 a
            // failed readback, -116 no connection.
            switch (result)
            {
                case 0:
                    return;
                case -2001:
                    throw new ArgumentException("Invalid hysteresis parameter (0..31)!");
                case -2006:
                    throw new CommandFailedException("Readback failed!");
                case -116: // ETIMEDOUT
                    throw new CommandFailedException("No connection to device (-116)!");
            }

            // Any unlisted nonzero code ends here with the full reply in the message.
            throw new CommandFailedException("Could not set new hysteresis: " + response);
        }
    }
}
