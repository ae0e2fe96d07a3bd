using System;
using System.Net;
using System.Net.Sockets;

namespace LF2Lobby0._1._4_GUI
{
    public static class SocketFrame
    {
        public static Socket CreateConnection(string host, int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);
            return socket;
        }

        public static bool IsConnected(Socket socket)
        {
            try
            {
                // Readable with nothing to read means the peer has closed the connection.
                return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Socket CreateListener(int port, int backlog)
        {
            // The game client runs on this machine and connects to 127.0.0.1.
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            listener.Listen(backlog);
            return listener;
        }

        public static void CloseConnection(Socket socket)
        {
            // Called before any game (socket still null) and again on sockets already closed.
            socket?.Close();
        }
    }
}
