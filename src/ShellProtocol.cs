using System;
using System.Threading;
using System.Threading.Tasks;

namespace ShellComm
{
    /// <summary>
    /// Sends command lines to the device's shell and gathers its replies.
    /// </summary>
    public class ShellProtocol
    {
        private const string Prompt = "> ";
        private const int DefaultTimeout = 1000;

        private readonly SerialPortAsync serialPort;
        private string longOperationOutput = "";

        public class LongOperationResult
        {
            public string output;
            public bool successConditionMet;
        }

        public ShellProtocol(SerialPortAsync serialPort)
        {
            this.serialPort = serialPort;
        }

        public Task<string> SendAwaitResponseAsync(string command)
        {
            return SendAwaitResponseAsync(command, DefaultTimeout);
        }

        /// <summary>
        /// The reply is complete when it ends with the prompt.
        /// </summary>
        public Task<string> SendAwaitResponseAsync(string command, int timeout)
        {
            return SendAwaitResponseAsync(command, received => received.EndsWith(Prompt), timeout);
        }

        /// <summary>
        /// Sends the command and gathers the reply, the echo of the command first, until the
        /// condition holds. It is checked only when the text ends with a line break or the prompt,
        /// so that a value is never read half-received.
        /// </summary>
        /// <exception cref="TimeoutException">Carries what arrived before the timeout (ms).</exception>
        public async Task<string> SendAwaitResponseAsync(string command, Func<string, bool> successCondition, int timeout = DefaultTimeout)
        {
            serialPort.DiscardInBuffer();
            serialPort.Write(command + "\n");

            string received = "";
            using (var cancellation = new CancellationTokenSource(timeout))
            {
                try
                {
                    while (!((received.EndsWith("\n") || received.EndsWith(Prompt)) && successCondition(received)))
                    {
                        received += await serialPort.ReadAsync(cancellation.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException(received);
                }
            }

            return received;
        }

        /// <summary>
        /// Sends the command of a long operation and returns at once.
        /// </summary>
        public Task BeginLongOperationAsync(string command)
        {
            serialPort.DiscardInBuffer();
            longOperationOutput = "";
            serialPort.Write(command + "\n");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds what arrived since the last poll to the output of the long operation.
        /// </summary>
        public Task<LongOperationResult> PollLongOperationAsync(Func<string, bool> successCondition)
        {
            longOperationOutput += serialPort.ReadExisting();

            return Task.FromResult(new LongOperationResult { output = longOperationOutput, successConditionMet = successCondition(longOperationOutput) });
        }
    }
}
