using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ShellComm
{
    /// <summary>
    /// Serial port with an asynchronous read of the text that arrives.
    /// </summary>
    public class SerialPortAsync : SerialPort
    {
        public SerialPortAsync(string portName) : base(portName) { }

        /// <summary>
        /// Waits until text arrives and returns all of it that has arrived.
        /// </summary>
        public async Task<string> ReadAsync(CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[ReadBufferSize];
            int count = await BaseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

            return Encoding.GetString(buffer, 0, count);
        }
    }
}
