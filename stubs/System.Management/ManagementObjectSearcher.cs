// Stand-in for Windows' WMI (System.Management), which exists only on Windows. It holds only what
// GEL211ModularDevice.GetPortNames calls, and answers its Win32_SerialPort query from Linux's sysfs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Answers "SELECT * FROM WIN32_SerialPort WHERE DeviceID='port'": one object whose Caption is
        /// the product name of the USB device behind the port and the port, none for a port without one.
        /// </summary>
        public ManagementBaseObject[] Get()
        {
            Match match = Regex.Match(query, @"^SELECT \* FROM WIN32_SerialPort WHERE DeviceID='((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("Query not supported by the WMI stand-in: " + query);

            string port = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
            string tty = "/sys/class/tty/" + Path.GetFileName(port);
            if (Directory.Exists(tty + "/device"))
            {
                var ttyDirectory = Directory.ResolveLinkTarget(tty, true) ?? new DirectoryInfo(tty);
                var device = Directory.ResolveLinkTarget(Path.Combine(ttyDirectory.FullName, "device"), true);
                for (var directory = device as DirectoryInfo; directory != null; directory = directory.Parent)
                {
                    string product = Path.Combine(directory.FullName, "product");
                    if (File.Exists(product))
                    {
                        string caption = File.ReadAllText(product).Trim() + " (" + port + ")";
                        return new[] { new ManagementBaseObject(new Dictionary<string, object> { ["Caption"] = caption }) };
                    }
                }
            }

            return new ManagementBaseObject[0];
        }

        public void Dispose() { }
    }
}
