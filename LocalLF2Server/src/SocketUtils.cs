using System;
using System.Net.Sockets;

namespace MiniLobbyServer
{
    public static class SocketUtils
    {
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

        /// <summary>
        /// The remote address and port: unique for each open connection, even from one address.
        /// </summary>
        public static string SocketIdentifier(Socket socket)
        {
            return socket.RemoteEndPoint.ToString();
        }
    }
}
