/*
 * Reads one accepted socket a byte at a time and prints each message, a run of text ending in
 * "</msg>", until a quit message arrives or the peer closes, then closes the socket.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SocketMessenger
{
  class ClientHandler
  {
    private Socket recvSocket = null;
    public ClientHandler(Socket toClient)
    {
      recvSocket = toClient;
    }
    public string GetMessage()
    {
      StringBuilder sb = new StringBuilder();
      // A one-byte buffer keeps Receive from taking bytes past the closing tag, and each byte is
      // cast straight to a char.
      byte[] buffer = new byte[1];
      char ch = ' ';
      int length = "</msg>".Length;
      while(true)
      {
        int bytesRead = recvSocket.Receive(buffer, 0, 1, SocketFlags.None);
        if(bytesRead == 0)
          return "sender shut down";
        ch = (char)buffer[0];
        sb.Append(ch);
        int len = sb.Length;
        bool endOfMessage = false;
        // For "<msg>hi</msg>" (13 chars), the last 6 are compared to "</msg>" from the end, and
        // any mismatch breaks out with endOfMessage false.
        if(len >= length)
        {
          for(int i=0; i<length; ++i)
          {
            if(sb[len-i-1] != "</msg>"[length-i-1])
            {
              endOfMessage = false;
              break;
            }
            endOfMessage = true;
          }
        }
        if(endOfMessage)
          return sb.ToString();
      }
    }
    public void HandleClientProc()
    {
      string rcvMsg = "";
      try
      {
        // An exact quit message ends the loop, and so does "sender shut down", which GetMessage
        // returns once the peer has closed.
        while(rcvMsg != "<msg>quit</msg>" && rcvMsg != "sender shut down")
        {
          rcvMsg = GetMessage();
          Console.Write("\n  {0}", rcvMsg);
        }
      }
      catch(Exception exc)
      {
        Console.Write("\n\n  server shut down unexpectedly\n\n");
      }
      recvSocket.Close();
    }
  };
}
