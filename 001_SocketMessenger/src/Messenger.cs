/*
 * Runs a peer that both listens and sends. A background thread accepts connections on the
 * listening port and hands each socket to a ClientHandler on its own thread. Meanwhile the main
 * thread connects to the destination, posts numbered <msg> messages and then a quit message, and
 * stops the listener. Stopping the listener makes AcceptSocket throw, which ends listenProc and
 * lets Main's Join return. The destination properties must be set before clientProc, since connect
 * reads them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SocketMessenger
{
  class Messenger
  {
    private int destinPort;
    private int listeningPort;
    private int numberMsgs;
    private int MaxTriesCount;

    private TcpListener server = null;
    private TcpClient client = null;
    private System.IO.Stream outStream = null;
    private ASCIIEncoding enc = null;

    public Messenger(int Port)
    {
      listeningPort = Port;
    }
    /// <summary>
    /// Stopping the listener makes the blocked AcceptSocket in listenProc throw, which ends its
    /// loop.
    /// </summary>
    public void close()
    {
      server.Stop();
    }
    /// <summary>
    /// Each call builds a fresh TcpClient, so a retry from clientProc never reuses a failed one; on
    /// failure it returns false instead of throwing.
    /// </summary>
    public bool connect(string ip, int port)
    {
      try
      {
        client = new TcpClient();
        client.Connect(ip, port);
        outStream = client.GetStream();
        enc = new ASCIIEncoding();
      }
      catch(Exception e)
      {
        client.Close();
        return false;
      }
      return true;
    }
    private string destinIPaddr = null;
    public string destIPaddr  // property
    {
      get { return destinIPaddr; }
      set { destinIPaddr = value; }
    }

    public int destPort  // property
    {
      get { return destinPort; }
      set { destinPort = value; }
    }

    public int numMsgs  // property
    {
      get { return numberMsgs; }
      set { numberMsgs = value; }
    }
    public int MaxConnectRetries  // property
    {
      get { return MaxTriesCount; } 
      set { MaxTriesCount = value; }
    }
    /// <summary>
    /// Writes the ASCII bytes of msg to the connected stream and returns false only if the stream
    /// can't be written; the receiver splits on "&lt;/msg&gt;", so callers wrap text in the tags.
    /// </summary>
    bool PostMessage(string msg)
    {
      if(outStream.CanWrite)
      {
        byte[] buffer = enc.GetBytes(msg);
        outStream.Write(buffer, 0, buffer.Length);
        return true;
      }
      return false;
    }
    public int listenPort
    {  // property
      get { return listeningPort; }
    }
    public void listenProc()
    {
      string msg;
      try
      {
        // Bound to the loopback address, so only connections from this machine are accepted.
        server = new TcpListener(IPAddress.Parse("127.0.0.1"), listeningPort);
        server.Start();
      }
      catch(Exception exc)
      {
        msg = "another listener is using port " + listeningPort.ToString();
        Console.Write("\n\n  {0}\n\n", msg);
        return;
      }
      // Each accepted socket gets its own handler thread; the loop ends when AcceptSocket throws,
      // as it does after close stops the listener.
      while(true)
      {
        try
        {
          Socket soc = server.AcceptSocket();
          ClientHandler ch = new ClientHandler(soc);
          Thread t = new Thread(new ThreadStart(ch.HandleClientProc));
          t.Start();
        }
        catch(Exception exc)
        {
          msg = "listener shutting down";
          Console.Write("\n\n  {0}", msg);
          break;
        }
      }
    }
    public int clientProc()
    {
      int failedConnects = 0;
      // Connect is tried on every pass and && bumps the counter only when it fails; with 10
      // retries, success on the 3rd try leaves failedConnects at 2.
      while(!connect(destIPaddr, destPort) && ++failedConnects < MaxConnectRetries)
      {
        Console.Write("\n  {0} failures to connect", failedConnects);
        Thread.Sleep(100);
      }
      // failedConnects reaches MaxConnectRetries only when every attempt failed, so this branch
      // means a connection exists.
      if(failedConnects < MaxConnectRetries)
      {
        try
        {
          for(int i=0; i<numMsgs; ++i)
          {
            string msg = "<msg>message #" + (i+1).ToString() + "</msg>";
            if(!PostMessage(msg))
              Console.Write("\n  Can't send Message");
            Thread.Sleep(200);
          }
          PostMessage("<msg>quit</msg>");     // send stream terminator
          // close stops this peer's listener, not the outgoing connection, which is closed
          // separately below.
          close();
        }
        catch(Exception exc)
        {
          Console.Write("\n\n  server shut down unexpectedly");
          close();
        }
        client.Close();
      }
      else
      {
        string msg = "connection attempt aborted after " + failedConnects.ToString() + " retries";
        Console.Write("\n\n  {0}\n\n", msg);
      }
      // The returned count lets Main tell success (below MaxConnectRetries) from giving up.
      return failedConnects;
    }
    [STAThread]
    static void Main(string[] args)
    {
      Console.Write("\n  Demonstrating Socket-based Messenger");
      Console.Write("\n ======================================\n");

      if(args.Length < 4)
      {
        string usage = "  Please enter:\n    listenting-port destination-ipAddress destination-port number-of-messages\n  on command line";
        Console.Write("\n\n{0}\n\n", usage);
        return;
      }

      try
      {
        int listeningPort = Convert.ToInt32(args[0]);
        Messenger m = new Messenger(listeningPort);

        m.destIPaddr = args[1];
        m.destPort = Convert.ToInt32(args[2]);
        m.numMsgs = Convert.ToInt32(args[3]);
  
        Console.Write("\n  listening port:      {0}", m.listenPort);
        Console.Write("\n  destination address: {0}", m.destIPaddr);
        Console.Write("\n  destination port:    {0}", m.destPort);
        Console.Write("\n  number of messages:  {0}", m.numMsgs);
        Console.WriteLine();

        Thread rcvThrd = new Thread(new ThreadStart(m.listenProc));
        // Background, so the listener thread won't keep the process alive when Join is skipped.
        rcvThrd.IsBackground = true;
  
        try
        {
          rcvThrd.Start();
        }
        catch(Exception exc)
        {
          string msg = "another listener is using port " + listeningPort.ToString();
          Console.Write("\n\n  {0}\n\n", msg);
        }

        m.MaxConnectRetries = 10;

        int tryCount = m.clientProc();

        // Join only after a connection; it returns once close has stopped the listener and
        // listenProc has exited.
        if(tryCount < m.MaxConnectRetries)
          rcvThrd.Join();
      }
      catch(Exception ex)
      {
        Console.Write("\n\n  {0}", ex.Message);
      }
      Console.Write("\n\n  press any key to quit");
      Console.Read();
    }
  }
}
