/*
 * Runs each messenger program as a child dotnet process on loopback and checks both its console
 * output and the bytes it sends. Run starts the program and types one newline into it. It then
 * runs an optional callback that acts as the other side while the child works, and finally waits
 * up to TimeoutMs and asserts a zero exit code. Ports come from the system so tests don't pick
 * fixed numbers, and each theory runs once for "001" and once for "002".
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

//
// MessengerTests.cs
// runs each messenger program as a child process on loopback ports

namespace SocketMessenger.Tests
{
    public class MessengerTests
    {
        /// <summary>
        /// The same limit bounds the child's exit, the accept wait and each socket receive.
        /// </summary>
        const int TimeoutMs = 15000;

        //----< listens on a loopback port that the system picks >-------

        static TcpListener ListenOnFreePort(out int port)
        {
            // Port 0 lets the system choose an unused port, which can only be read from
            // LocalEndpoint after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        //----< returns a loopback port that nothing listens on >--------

        static int FreePort()
        {
            // Stopping the listener releases the port, so the returned number has no listener
            // behind it.
            ListenOnFreePort(out int port).Stop();
            return port;
        }

        //----< runs "dotnet <program>_SocketMessenger.dll args" with Enter typed >----

        static string Run(string program, string args, Action whileRunning = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", program + "_SocketMessenger.dll " + args);
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            StringBuilder output = new StringBuilder();
            using (Process proc = Process.Start(info))
            {
                // The handler runs on another thread, so the lock keeps appends serialized; at end
                // of stream e.Data is null and only a newline is added.
                proc.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                proc.BeginOutputReadLine();
                // the newline waits in the pipe until the program reaches Console.Read
                proc.StandardInput.WriteLine();
                proc.StandardInput.Close();
                bool exited;
                try
                {
                    whileRunning?.Invoke();
                }
                finally
                {
                    // Running in finally means a failing callback still leads to the child being
                    // waited for or killed, so it never outlives the test.
                    exited = proc.WaitForExit(TimeoutMs);
                    if (!exited)
                        proc.Kill(true);
                    // The untimed WaitForExit also waits for redirected output to drain, so output
                    // is complete before ToString.
                    proc.WaitForExit();
                }
                // Asserting only after cleanup means a hung child is already killed when the
                // failure is reported.
                Assert.True(exited, program + " did not end after its newline");
                Assert.Equal(0, proc.ExitCode);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void SendsMessagesToItsOwnListener(string program)
        {
            int port = FreePort();
            string output = Run(program, port + " 127.0.0.1 " + port + " 3");
            for (int i = 1; i <= 3; ++i)
                Assert.Contains("<msg>message #" + i + "</msg>", output);
            Assert.Contains("<msg>quit</msg>", output);
            Assert.Contains("listener shutting down", output);
            Assert.Contains("press any key to quit", output);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void ReportsArgumentMistakes(string program)
        {
            Assert.Contains("Please enter:", Run(program, ""));
            // A non-numeric first argument must print the parse message and still exit with code
            // 0, as Run asserts.
            Assert.Contains("The input string 'abc' was not in a correct format.", Run(program, "abc 127.0.0.1 1 1"));
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void SendsEvenWhenItsListeningPortIsTaken(string program)
        {
            // The test holds this port, so the program's own listener can't bind it, yet the
            // program still connects to it as the destination.
            TcpListener taken = ListenOnFreePort(out int port);
            StringBuilder received = new StringBuilder();
            try
            {
                string output = Run(program, port + " 127.0.0.1 " + port + " 2", () =>
                {
                    // The callback accepts one connection and reads until the peer closes, when
                    // Receive returns 0.
                    Task<Socket> accept = taken.AcceptSocketAsync();
                    Assert.True(accept.Wait(TimeoutMs), program + " did not connect");
                    using (Socket peer = accept.Result)
                    {
                        peer.ReceiveTimeout = TimeoutMs;
                        byte[] buf = new byte[256];
                        int count;
                        while ((count = peer.Receive(buf)) > 0)
                            received.Append(Encoding.ASCII.GetString(buf, 0, count));
                    }
                });
                Assert.Contains("another listener is using port " + port, output);
            }
            finally
            {
                taken.Stop();
            }
            // Exact equality proves the messages arrive in order, followed by quit, with nothing
            // extra.
            Assert.Equal("<msg>message #1</msg><msg>message #2</msg><msg>quit</msg>", received.ToString());
        }

        [Theory]
        [InlineData("001", "sender shut down")]
        [InlineData("002", "server shut down unexpectedly")]
        public void ReportsOnceASenderThatClosesWithoutQuit(string program, string report)
        {
            int port = FreePort();
            string output = Run(program, port + " 127.0.0.1 " + port + " 10", () =>
            {
                TcpClient peer = null;
                // The child's listener may not be up yet, so connecting is retried every 50 ms,
                // for about 100 tries.
                for (int tries = 0; peer == null; ++tries)
                {
                    try
                    {
                        peer = new TcpClient("127.0.0.1", port);
                    }
                    catch (SocketException)
                    {
                        Assert.True(tries < 100, program + " did not listen");
                        Thread.Sleep(50);
                    }
                }
                // Disposing closes the connection without ever sending quit.
                using (peer)
                    peer.GetStream().Write(Encoding.ASCII.GetBytes("<msg>hi</msg>"));
            });
            Assert.Contains("<msg>hi</msg>", output);
            // Splitting on the report gives one more piece than it has matches; "a R b" gives 2
            // pieces, so 1 match.
            Assert.Equal(1, output.Split(report).Length - 1);
            Assert.True(output.IndexOf("<msg>hi</msg>") < output.IndexOf(report));
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void EndsAfterConnectingIsAborted(string program)
        {
            // Destination is forced to differ from port, so nothing listens there and every
            // connect fails.
            int port = FreePort(), destination;
            while ((destination = FreePort()) == port) ;
            string output = Run(program, port + " 127.0.0.1 " + destination + " 2");
            Assert.Contains("9 failures to connect", output);
            Assert.Contains("connection attempt aborted after 10 retries", output);
        }
    }
}
