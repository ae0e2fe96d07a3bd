// Stand-in for the game client, an outside program: it connects on port 12345 to the lobby client or
// to the LAN server, as a player or a spectator, and plays FRAMES frames in lockstep.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Stubs
{
    static class GameClient
    {
        public static void Run(string[] args)
        {
            int frames = int.Parse(args[3]);
            byte character = byte.Parse(args[4]);
            int skipAt = args.Length > 5 ? int.Parse(args[5]) : -1;

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(args[1], int.Parse(args[2]));
                var reader = new BinaryReader(new NetworkStream(socket));
                Read(reader, 14); // "u can connect\0"
                socket.Send(Frame(-1, character, 0, 0));

                var text = Read(reader, 77);
                Read(reader, 3001); // the seed
                // Our slot is the one of bytes 4-7 marked '0'; a spectator's text has none.
                int slot = Array.IndexOf(text, (byte)'0', 4, 4) - 4;

                int counter = 0;
                for (int frame = 1; frame <= frames; frame++)
                {
                    counter += frame == skipAt ? 2 : 1;
                    socket.Send(Frame(slot, character, counter, frame));
                    Console.WriteLine(string.Join(" ", Read(reader, 22).Skip(4).Take(12)));
                }
            }
        }

        // [4+slot] character, [9] team, [10] facing, [12] finished loading, [13] frame counter,
        // [14-15] location; every other byte 1.
        private static byte[] Frame(int slot, byte character, int counter, int frame)
        {
            var data = Enumerable.Repeat((byte)1, 22).ToArray();
            if (slot >= 0)
                data[4 + slot] = character;
            data[9] = (byte)(slot + 1);
            data[13] = (byte)counter;
            data[14] = (byte)(slot + 1);
            data[15] = (byte)frame;
            return data;
        }

        private static byte[] Read(BinaryReader reader, int count)
        {
            var data = reader.ReadBytes(count);
            if (data.Length < count)
                throw new IOException("The connection was closed");
            return data;
        }
    }
}
