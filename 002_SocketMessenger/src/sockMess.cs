/*
 * Runs a console messenger that listens for and sends tagged text messages over TCP. Main reads a
 * listening port, a destination address and port, and a message count. It starts listenProc on a
 * background thread and runs clientProc on the main thread. listenProc accepts each incoming
 * connection on loopback and gives the socket to a ClientHandler on its own thread, which prints
 * "</msg>"-terminated messages until it reads the quit message. clientProc connects with retries,
 * sends numbered messages and a quit message, then stops this instance's own listener, which ends
 * listenProc so that Main's Join can return.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;

//
// sockMess.cs
// C# socket messenger

namespace SocketMessenger
{
    class ClientHandler
    {
        /// <summary>
        /// Accepted socket owned by this handler; HandleClientProc closes it when its read loop
        /// ends.
        /// </summary>
        Socket recvSocket = null;

        public ClientHandler(Socket toClient)
        {
            recvSocket = toClient;
        }

        /// <summary>
        /// Reads one byte per Receive call and casts each byte straight to a char. It returns all
        /// text gathered since the call began as soon as the buffer ends with "&lt;/msg&gt;", so
        /// text before "&lt;msg&gt;" is kept, as in "&lt;msg&gt;message #1&lt;/msg&gt;". A Receive
        /// result of 0 means the peer closed the connection and surfaces as EndOfStreamException.
        /// </summary>
        public string GetMessage()
        {
            StringBuilder sb = new StringBuilder();
            byte[] buf = new byte[1];
            char c = ' ';
            int count;  // number of bytes received
            int endLen, tagLen;
            bool isTag;
            String msg;
            while (true)
            {
                count = 0;
                count = recvSocket.Receive(buf, 0, 1, SocketFlags.None);
                if (count == 0)
                    throw new EndOfStreamException();
                c = (char)buf[0];
                sb.Append(c);
                endLen = sb.Length;
                tagLen = "</msg>".Length;
                isTag = false;
                // Compares the buffer's last six characters against the tag from the end
                // backwards. The first mismatch clears isTag and stops, so isTag stays true only
                // when all six match.
                for (int i = 0; i < tagLen; ++i)
                {
                    if (sb[endLen - i - 1] != "</msg>"[tagLen - i - 1])
                    {
                        isTag = false;
                        break;
                    }
                    else
                        isTag = true;
                }
                if (isTag == true)
                {
                    msg = sb.ToString();
                    break;
                }
            }
            return msg;
        }
        //----< handles client in a separate thread >------------------

        public void HandleClientProc()
        {
            String msg = "";
            try
            {
                // The loop ends only on an exact match with the quit text; any other message is
                // printed and reading continues.
                while (msg != "<msg>quit</msg>")
                {
                    msg = this.GetMessage();
                    Console.Write("\n  {0}", msg);
                }
            }
            catch (Exception)
            {
                // Reached for any failure, including the peer closing its end, and control then
                // still falls through to Close.
                Console.Write("\n\n  server shut down unexpectedly\n\n");
            }
            recvSocket.Close();
        }
    }

    /// <summary>
    /// One instance plays both roles. The server field is used by listenProc and close, while
    /// connect fills client, outStream and enc for PostMessage.
    /// </summary>
    class Messenger
    {
        private int destinPort;     // sendPort
        private int listeningPort;  // recvPort
        private int numberMsgs;
        /// <summary>
        /// Stays 0 until set; Main sets 10 before calling clientProc.
        /// </summary>
        private int MaxTriesCount;
        private TcpListener server = null;
        private TcpClient client = null;
        private Stream outStream = null;
        private ASCIIEncoding enc = null;
        private String destinIPaddr = null; //sendIPaddr

        //----< contructor takes listening port >------------------------

        public Messenger(int Port)
        {
            listeningPort = Port;
        }

        /// <summary>
        /// Stops the listener, not the outgoing connection. Stopping it makes the blocked
        /// AcceptSocket in listenProc throw, which ends that loop.
        /// </summary>
        public void close(){
            server.Stop();
            return;
        }

        //----< connecting to send messages >------------------
        public Boolean connect(String ip, int port)
        {
            try
            {
                // A fresh TcpClient is made on each attempt because a failed one is closed in the
                // catch below.
                client = new TcpClient();
                client.Connect(ip, port);
                outStream = client.GetStream();
                enc = new System.Text.ASCIIEncoding();
            }
            catch (Exception)
            {
                client.Close();
                return false;
            }
            return true;
        }
        //----< used to send message >---------------------------------

        private void PostMessage(String msg)
        {
            // When the stream can't be written, the message is dropped without notice. outStream
            // and enc stay null until connect succeeds, so this may only run after a successful
            // connect.
            if (outStream.CanWrite)
            {
                byte[] b = enc.GetBytes(msg);
                outStream.Write(b, 0, b.Length);
            }
        }

        //----< property for listening port >----------------------------

        public int listenPort
        {
            get { return listeningPort; }
        }

        //----< property for address to send messages to >---------------

        public String destIPaddr
        {
            get { return destinIPaddr; }
            set { destinIPaddr = value; }
        }

        //----< property for port to send messages >---------------------

        public int destPort
        {
            get { return destinPort; }
            set { destinPort = value; }
        }

        //----< property for number of messages to send >----------------

        public int numMsgs
        {
            get { return numberMsgs; }
            set { numberMsgs = value; }
        }

        //----< property of max connect retry count >--------------------

        public int MaxConnectRetries
        {
            get { return MaxTriesCount; }
            set { MaxTriesCount = value; }
        }

        //----< accepts incoming connection request >--------------------

        public void listenProc()
        {
            try
            {
                // Binds to loopback only, so only connections from the same machine reach this
                // listener. A bind failure is reported and the thread returns.
                server = new TcpListener(IPAddress.Parse("127.0.0.1"), listeningPort);
                server.Start();
            }
            catch (Exception)
            {
                // assume exception caused by another listener using port

                String msg = "another listener is using port " + listeningPort.ToString();
                Console.Write("\n\n  {0}\n\n", msg);
                return;
            }
            while (true)
            {
                try
                {
                    Socket socketForClient = server.AcceptSocket();
                    ClientHandler ch = new ClientHandler(socketForClient);

                    // Each accepted client gets its own foreground thread, so handler threads keep
                    // the process alive until their peers send quit or disconnect.
                    Thread clientThread = new Thread(
                        new ThreadStart(ch.HandleClientProc));
                    clientThread.Start();
                }
                catch (Exception)
                {
                    // server has been closed by client

                    String msg = "listener shutting down";
                    Console.Write("\n\n  {0}", msg);
                    break;
                }
            }
        }
        //----< sends messages to connecton requester >------------------

        public int clientProc()
        {
            int count = 0;
            // The && increments count only after a failed attempt, so count is the number of
            // failures. A first-try success leaves count at 0. With 10 retries and every attempt
            // failing, count ends at 10.
            while (!connect(destIPaddr, destPort) && (++count < MaxConnectRetries))
            {
                Console.Write("\n  {0} failures to connect", count);
                // Waiting 100 ms between attempts gives a listener at the destination time to
                // start.
                Thread.Sleep(100);
            }
            // True only when a connect succeeded. Success on the third attempt leaves count at 2,
            // and success on the tenth leaves it at 9; both are below 10.
            if (count < MaxConnectRetries)
            {
                try
                {
                    for (int i = 0; i < numMsgs; ++i)
                    {
                        // For i = 0 this builds "<msg>message #1</msg>", ending in the tag that
                        // GetMessage scans for.
                        String msg = "<msg>message #" + (i + 1).ToString() + "</msg>";
                        this.PostMessage(msg);
                        Thread.Sleep(200);
                    }
                    // send quit message

                    this.PostMessage("<msg>quit</msg>");
                    // The quit text just sent is the exact string HandleClientProc waits for at
                    // the other end. close then stops this instance's listener so that listen.Join
                    // in Main can finish.
                    close();
                }
                catch (Exception)
                {
                    // assume exception caused because listener shut down

                    Console.Write("\n\n  server shut down unexpectedly");
                    close();
                }
                // The outgoing connection is closed on both the normal and the failure path.
                client.Close();
            }
            else
            {
                String msg = "connection attempt aborted after " + count.ToString() + " retries";
                Console.Write("\n\n  {0}\n\n", msg);
            }
            return count;
        }
        //----< entry point for client >---------------------------------

        [STAThread]
        static void Main(string[] args)
        {
            Console.Write("\n  Demonstrating Socket-based Messenger");
            Console.Write("\n ======================================\n");

            // With fewer than four arguments only the usage text is printed; arguments beyond the
            // fourth are ignored.
            if (args.Length < 4)
            {
                string msg = "  Please enter:\n    listenting-port destination-ipAddress destination-port number-of-messages\n  on command line";
                Console.Write("\n\n{0}\n\n", msg);
            }
            else
            {
                try
                {
                    // Convert.ToInt32 throws FormatException on non-numeric text, and the outer
                    // catch prints its message.
                    int listeningPort = Convert.ToInt32(args[0]);
                    Messenger messenger = new Messenger(listeningPort);
                    messenger.destIPaddr = args[1];
                    messenger.destPort = Convert.ToInt32(args[2]);
                    messenger.numMsgs = Convert.ToInt32(args[3]); ;
                    // process command-line arguments
                    Console.Write("\n  listening port:      {0}", messenger.listenPort);
                    Console.Write("\n  destination address: {0}", messenger.destIPaddr);
                    Console.Write("\n  destination port:    {0}", messenger.destPort);
                    Console.Write("\n  number of messages:  {0}", messenger.numMsgs);
                    Console.WriteLine();

                    Thread listen = new Thread(
                        new ThreadStart(messenger.listenProc));
                    // A background thread does not keep the process running once the foreground
                    // threads end.
                    listen.IsBackground = true;
                    try
                    {
                        listen.Start();
                    }
                    catch (Exception)
                    {
                        String msg = "another listener is using port " + listeningPort.ToString();
                        Console.Write("\n\n  {0}\n\n", msg);
                    }
                    messenger.MaxConnectRetries = 10;
                    int tries = messenger.clientProc();  // this completes after send certain num of messages
                    // Joins only after a connection, since only then has close() stopped the
                    // listener; after an aborted connect the listener still blocks in AcceptSocket
                    // and a Join would never return.
                    if (tries < messenger.MaxConnectRetries)
                        listen.Join();
                }
                catch (Exception ex)
                {
                    Console.Write("\n\n  {0}", ex.Message);
                }
                Console.Write("\n\n  press any key to quit");
                // Keeps the console open until a key is read.
                Console.Read();
            }
        }
    }
}
