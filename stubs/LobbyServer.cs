// Stand-in for the lobby server, an outside program: it listens on 127.0.0.1 and serves the lobby client
// as Form1.cs expects, one message a Receive, with stand-in players (guest2, guest3, ...) in each game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    static class LobbyServer
    {
        private static readonly Dictionary<string, string> accounts = new Dictionary<string, string>();
        private static readonly HashSet<string> signedIn = new HashSet<string>();
        private static readonly HashSet<string> games = new HashSet<string>();

        public static void Run(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 10000;
            string version = args.Length > 2 ? args[2] : "0.1.4";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Lobby server {version} listening on 127.0.0.1:{port}");
            while (true)
            {
                var client = listener.AcceptSocket();
                new Thread(() => Serve(client, version)).Start();
            }
        }

        private static void Serve(Socket client, string version)
        {
            string name = null, game = null;
            int players = 0;
            int counter = -1; // the last frame counter, -1 until the game's first frame
            bool playing = false;
            var data = new byte[8192];
            try
            {
                int length;
                while ((length = client.Receive(data)) > 0)
                {
                    if (playing)
                    {
                        // [character, byte 10, byte 12, frame counter], a 0 sent as 0xFF
                        int frame = data[3] == 0xFF ? 0 : data[3];
                        if (counter < 0)
                        {
                            Send(client, "000001110000000000000000000000001__________2__________3__________4__________\0");
                            Thread.Sleep(500);
                            var seed = new byte[3001];
                            new Random().NextBytes(seed);
                            client.Send(seed);
                        }
                        else
                        {
                            byte sync = (byte)(frame == (byte)(counter + 1) ? 1 : 2);
                            client.Send(new byte[] { data[0], 0xFF, 0xFF, 0xFF, data[1], data[2], sync });
                        }
                        counter = frame;
                        continue;
                    }

                    var fields = Encoding.UTF8.GetString(data, 1, length - 1).TrimEnd('\0').Split(',');
                    switch (data[0])
                    {
                        case 1: // Init [1, a, b, c, 0]
                            Send(client, $"{data[1]}.{data[2]}.{data[3]}" == version ? "ok" : "version " + version);
                            break;
                        case 3: // Login ",name,password\0": an account is made on its first login
                            lock (accounts)
                            {
                                if (!accounts.ContainsKey(fields[1]))
                                    accounts[fields[1]] = fields[2];
                                bool ok = accounts[fields[1]] == fields[2] && signedIn.Add(fields[1]);
                                if (ok)
                                    name = fields[1];
                                Send(client, fields[1] + (ok ? ",ok" : ",fail"));
                            }
                            break;
                        case 5: // CreateGame ",game,players,\0"
                            lock (accounts)
                            {
                                bool ok = games.Add(fields[1]);
                                if (ok)
                                {
                                    game = fields[1];
                                    players = int.Parse(fields[2]);
                                }
                                Send(client, ok ? "ok" : "fail");
                            }
                            break;
                        case 7: // LF2Ready: the stand-in players are ready at once
                            Send(client, $"ok,1:{name}:1" + string.Concat(Enumerable.Range(2, players - 1).Select(i => $",{i}:guest{i}:1")));
                            Thread.Sleep(500);
                            Send(client, "allready");
                            break;
                        case 9: // StartGame
                            playing = true;
                            Send(client, "start");
                            break;
                    }
                }
            }
            catch (SocketException)
            {
            }
            lock (accounts)
            {
                signedIn.Remove(name);
                games.Remove(game);
            }
            client.Close();
        }

        private static void Send(Socket client, string message)
        {
            client.Send(Encoding.UTF8.GetBytes(message));
        }
    }
}
