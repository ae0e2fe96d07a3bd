using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // One end of a connection that a test plays: reads exactly what it asks for, or fails on a timeout.
    public class Peer : IDisposable
    {
        public readonly Socket Socket;
        private readonly BinaryReader reader;

        public Peer(Socket socket)
        {
            Socket = socket;
            Socket.ReceiveTimeout = 20000;
            reader = new BinaryReader(new NetworkStream(socket));
        }

        public static Peer Connect(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            return new Peer(socket);
        }

        public byte[] Read(int count) => reader.ReadBytes(count);

        public void Send(params byte[] data) => Socket.Send(data);

        public void Dispose() => Socket.Close();
    }

    // Polls until done, failing the test after 20 seconds.
    public static class Wait
    {
        public static void Within20Seconds(Func<bool> done, string what)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, what);
                Thread.Sleep(50);
            }
        }
    }
}
