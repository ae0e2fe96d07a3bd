/*
 * Runs a local TCP relay for a multiplayer game. It asks how many players to expect (1 to 4),
 * binds port 12345, accepts that many players and gives each the same greeting, a per-player
 * character-select packet and one shared 3001-byte random seed. Each tick it reads one 22-byte
 * input frame from every player in turn, merges them into a single 22-byte packet, checks that all
 * frame counters agree, records the packet and sends it to every player. A background task accepts
 * spectators on the same listener and serves them recorded packets one per request. Main owns the
 * recorded list, writes it to a replay file when RunServer returns or throws, then keeps the
 * process alive so spectators can keep watching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiniLobbyServer;

namespace LocalLF2Server
{
    public static class Extensions
    {
        /// <summary>
        /// "have" or "has" in any case is treated as a verb, giving "has" for 1 and "have"
        /// otherwise; any other word gets an "s" unless value is 1, so 3.GetPlural("player") is
        /// "players" and 1.GetPlural("player") is "player".
        /// </summary>
        public static string GetPlural(this int value, string message)
        {
            if (message.ToLowerInvariant() == "have" || message.ToLowerInvariant() == "has")
                return (value == 1) ? "has" : "have";

            return message + ((value == 1) ? "" : "s");
        }

        /// <summary>
        /// The handshake strings end in an explicit \0, which UTF-8 encodes as a single zero byte
        /// that is sent with the text.
        /// </summary>
        public static byte[] GetBytes(this string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }
    }

    class Program
    {
        static string heading = "Sam's Mini Lobby Server (2019-10-19 01:16)";
        /// <summary>
        /// The spectator task adds accepted spectators and Main's status loop counts the connected
        /// ones; both of those steps take this list's lock.
        /// </summary>
        static List<Socket> spectators = new List<Socket>();
        /// <summary>
        /// Main sets this once RunServer has returned or thrown, which releases spectators waiting
        /// for a tick that will never be recorded.
        /// </summary>
        static bool gameOver = false;

        static void Main(string[] args)
        {
            // Created here rather than in RunServer so that packets recorded before an exception
            // are still available for the replay; RunServer and the spectator task fill and read
            // this same list.
            var gamePackets = new List<byte[]>();
            try
            {
                RunServer(gamePackets);
            }
            catch (Exception)
            {
                Console.WriteLine("Connection lost!");
            }
            gameOver = true;
            // The replay is written even after a lost connection or a sync failure, but only if at
            // least the seed packet was recorded. Since RunServer adds the seed before any tick, a
            // server that never got past binding writes nothing.
            if (gamePackets.Any())
            {
                string fname = $"replay{DateTime.UtcNow.Ticks}.txt";
                // Packets are joined with no length prefixes: the 3001-byte seed first, then one
                // 22-byte packet per tick, so a game of 100 ticks gives a file of 3001 + 2200 =
                // 5201 bytes.
                File.WriteAllBytes(fname, gamePackets.SelectMany(x => x).ToArray());
            }
            Console.ForegroundColor = ConsoleColor.Green;
            // This loop never exits, which keeps the process alive; the spectator task runs on a
            // thread-pool thread, and those threads end when the process ends.
            while (true)
            {
                Console.Clear();
                Console.WriteLine(heading);
                Console.WriteLine();
                int connectedSpectators;
                lock (spectators)
                    connectedSpectators = spectators.Count(x => SocketUtils.IsConnected(x));
                if (connectedSpectators > 0)
                    Console.WriteLine($"please wait, {connectedSpectators} spectators are currently connected.");
                else
                    Console.WriteLine("No spectators are connected, but if you keep this program open people can connect and watch your last game!");
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Every exit path (giving up on the bind, a lost connection, a desync) returns the same
        /// list it was given; Main ignores the return value and uses its own reference.
        /// </summary>
        private static List<byte[]> RunServer(List<byte[]> gamePackets)
        {
            Console.WriteLine(heading);
            var port = 12345;

            bool valid;
            var requiredPlayers = 0;
            Console.WriteLine("Please enter number of players");
            Console.WriteLine("1, 2 3 or 4");
            do
            {
                var input = Console.ReadLine();
                var isNumber = int.TryParse(input, out requiredPlayers);
                // Only 1 to 4 is accepted because the merged packet has four character slots
                // (indices 4 to 7) and gameData has four rows.
                valid = isNumber && requiredPlayers >= 1 && requiredPlayers <= 4;
                if (!valid)
                    Console.WriteLine("Please enter a valid number (1,2,3 or 4)");
            } while (!valid);


            string strHostName = Dns.GetHostName();
            // The first address starting with "192." or "10." is only printed for players to use;
            // the listener itself binds to every interface. If no address matches, ip is null and
            // an empty address is printed.
            var ip = Dns.GetHostByName(strHostName).AddressList.FirstOrDefault(a => a.ToString().StartsWith("192.") || a.ToString().StartsWith("10."));

            Console.WriteLine("Your local IP: " + ip);

            bool success = false;
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            do
            {
                try
                {
                    listener.Bind(new IPEndPoint(IPAddress.Any, port));
                    success = true;
                }
                catch (Exception)
                {
                    Console.WriteLine($"Unable to start server, something is using port {port}....");
                    Console.WriteLine("I'll try to find out what is using the port, please wait...");
                    // On a failed bind the user may kill the process holding the port and retry;
                    // declining or not finding the process returns before anything is recorded, so
                    // Main writes no replay.
                    var process = NetworkUtils.GetProcessUsingTcpPort(port);
                    if (process == null)
                    {
                        Console.WriteLine($"Unable to identify the process using port {port}");
                        return gamePackets;
                    }
                    else
                    {
                        Console.WriteLine($"{process.ProcessName} is using port {port}, would you like me to close this process?");
                        Console.WriteLine("press 'y' for Yes or enter to exit");
                        if (Console.ReadKey().Key == ConsoleKey.Y)
                        {
                            Console.WriteLine("Terminating " + process.ProcessName);
                            process.Kill();
                            Console.WriteLine("Process terminated, retrying...");
                        }
                        else
                            return gamePackets;
                    }
                }
            } while (!success);

            listener.Listen(10);

            Console.WriteLine($"Waiting for {requiredPlayers} {requiredPlayers.GetPlural("player")} to connect!");

            var gameSockets = new List<Socket>();
            for (int i = 0; i < requiredPlayers; i++)
            {
                // Accept blocks, so players are numbered in connection order; that index later
                // picks each player's character-select byte and character slot.
                gameSockets.Add(listener.Accept());
                if (gameSockets.Count < requiredPlayers)
                    Console.WriteLine($"{gameSockets.Count} of {requiredPlayers} {requiredPlayers.GetPlural("player")} have connected");
            }

            Console.Clear();
            Console.WriteLine(heading);
            Console.WriteLine();

            Console.WriteLine("All players have connected, starting game!");
            Console.WriteLine("Spectators may now connect");


            // Maps each spectator to the next gamePackets index it will receive; entries start at
            // 1 because index 0 is the seed, which the handshake already sends.
            var spectatorPacketIndex = new Dictionary<string, int>();
            var spectatorBuffer = new byte[256];
            var seedPacket = GenerateRandomKey(3001);
            // Started before the player handshake and never awaited; a spectator who arrives
            // before any tick has been recorded just waits at index 1.
            Task.Run(async () =>
            {
                while (true)
                {
                    // This is rebuilt every pass so a spectator always gets the unmodified packet,
                    // with none of the per-player edits made in the players' handshake.
                    var charSelect = Encoding.UTF8.GetBytes("000011110000000000000000000000001__________2__________3__________4__________\0");
                    // A zero-timeout poll checks for a pending connection without blocking, so
                    // each pass can both accept newcomers and serve existing spectators.
                    if (listener.Poll(0, SelectMode.SelectRead))
                    {
                        //new spectator attempting to connect
                        var client = listener.Accept();
                        // With 100 ms timeouts, a spectator that stalls makes Send or Receive
                        // throw, and the catch below closes it.
                        client.SendTimeout = 100;
                        client.ReceiveTimeout = 100;
                        spectatorPacketIndex.Add(SocketUtils.SocketIdentifier(client), 1);
                        lock (spectators)
                            spectators.Add(client);
                        try
                        {
                            client.Send("u can connect\0".GetBytes());
                            // The spectator's reply is read and discarded, which keeps the handshake
                            // order the same as for players.
                            client.Receive(spectatorBuffer);
                            client.Send(charSelect);
                            client.Send(seedPacket);
                        }
                        catch (Exception)
                        {
                            // A spectator that fails the handshake is dropped, like one that fails below.
                            client.Close();
                        }
                    }
                    // Spectators are served one at a time and each is awaited, so one waiting for
                    // an unrecorded tick holds this pass, and new accepts, until that tick exists.
                    foreach (var spectator in spectators)
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                // Only spectators with bytes waiting are served, so each 22-byte
                                // request yields exactly one packet.
                                if (spectator != null && spectator.Connected && spectator.Available > 0)
                                {
                                    var bytesReceived = spectator.Receive(spectatorBuffer);
                                    if (bytesReceived != 22)
                                    {
                                        //this happens sometimes and I'm not sure why, just resend first packet
                                        spectator.Send(spectatorBuffer.Take(bytesReceived).ToArray());
                                        bytesReceived = spectator.Receive(spectatorBuffer);
                                    }
                                    // Any other size, even after the single echo and retry, is
                                    // ignored and the spectator's index does not advance.
                                    if (bytesReceived == 22)
                                    {
                                        // The index is advanced before the wait, so the next
                                        // request from this spectator asks for the following tick.
                                        var packetIndex = spectatorPacketIndex[SocketUtils.SocketIdentifier(spectator)];
                                        spectatorPacketIndex[SocketUtils.SocketIdentifier(spectator)] = packetIndex + 1;
                                        // A spectator can never get ahead of the game. It waits
                                        // until the tick it asked for has been recorded, so
                                        // spectators replay the match at the players' pace. Once
                                        // the game is over, a tick past the last one fails the
                                        // Send below, which drops the spectator.
                                        while (packetIndex >= gamePackets.Count && !gameOver)
                                        {
                                            await Task.Delay(100);
                                        }
                                        spectator.Send(gamePackets[packetIndex]);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                spectator.Close();
                            }
                        });
                    }
                    // The 10 ms pause stops the loop from spinning when no spectator has anything
                    // pending.
                    await Task.Delay(10);
                }
            });
            var playerBuffer = new byte[256];

            // Every player is greeted before any reply is read, so early players are not held back
            // by later ones.
            foreach (var gameSocket in gameSockets)
            {
                gameSocket.Send("u can connect\0".GetBytes());
            }

            // Added before any tick so the seed is index 0, which matches the spectators' starting
            // index of 1.
            gamePackets.Add(seedPacket);

            for (int i = 0; i < gameSockets.Count; i++)
            {
                var gameSocket = gameSockets[i];
                var charSelect = Encoding.UTF8.GetBytes("000011110000000000000000000000001__________2__________3__________4__________\0");
                // 48 is the ASCII code for '0', so player i gets a '0' in place of a '1' at
                // position i + 4; the second player (i = 1) receives "00001011" as its first eight
                // characters.
                charSelect[i + 4] = 48;
                // The reply is read and discarded; the order for each player is greeting, reply,
                // character select, then seed.
                gameSocket.Receive(playerBuffer);
                gameSocket.Send(charSelect);
                gameSocket.Send(seedPacket);
            }

            // One row per possible player holds that player's latest accepted 22-byte frame; rows
            // start as zeros and carry over between ticks.
            var gameData = new byte[4][];
            for (int i = 0; i < gameData.Length; i++)
            {
                gameData[i] = new byte[256];
            }

            while (true)
            {
                // Receive blocks, so a tick completes only after every player has sent a frame;
                // any exception disconnects all players and ends the game.
                for (int i = 0; i < gameSockets.Count; i++)
                {
                    var gameSocket = gameSockets[i];
                    try
                    {
                        var messageSize = gameSocket.Receive(playerBuffer);
                        // Valid input frames are 22 bytes, the same length as the merged packet
                        // built below. If the retry also returns another size, gameData[i] keeps
                        // last tick's values.
                        if (messageSize == 22)
                        {
                            Array.Copy(playerBuffer, 0, gameData[i], 0, messageSize);
                        }
                        else
                        {
                            //this happens sometimes and I'm not sure why, just resend first packet
                            gameSocket.Send(playerBuffer.Take(messageSize).ToArray());
                            messageSize = gameSocket.Receive(playerBuffer);
                            if (messageSize == 22)
                            {
                                Array.Copy(playerBuffer, 0, gameData[i], 0, messageSize);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        gameSockets.ForEach(x => { try { x.Disconnect(reuseSocket: false); } catch (Exception) { }; });
                        Console.WriteLine("Connection lost!");
                        return gamePackets;
                    }
                }
                // Rebuilt from this template each tick. Location, team and frame counter are
                // simply overwritten by each player, so the last player's values are kept, while
                // each character byte comes from its own player.
                var packet = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 30, 1, 1, 105, 98, 1, 1, 1, 1, 0, 0 };
                for (int i = 0; i < gameSockets.Count; i++)
                {
                    packet[14] = gameData[i][14]; //location
                    packet[15] = gameData[i][15];
                    packet[9] = gameData[i][9]; //team
                    packet[4 + i] = gameData[i][4 + i]; //character

                    // While packet[10] is 0, the next player's value is copied whatever it is;
                    // otherwise only a value other than 1 is copied. Values 2 then 1 end as 2;
                    // values 0 then 1 end as 1.
                    if (packet[10] == 0)
                    {
                        packet[10] = gameData[i][10]; //facing left
                    }
                    else if (gameData[i][10] != 1)
                    {
                        //somebody is facing right
                        packet[10] = gameData[i][10]; //facing left
                    }

                    // Byte 12 is merged by the same rule as byte 10, starting from the template's
                    // 1.
                    if (packet[12] == 0)
                    {
                        packet[12] = gameData[i][12]; //finished loading
                    }
                    else if (gameData[i][12] != 1)
                    {
                        packet[12] = gameData[i][12]; //finished loading
                    }
                    packet[13] = gameData[i][13]; //frame counter sync
                }
                // The first player's counter is the reference; a mismatch disconnects everyone,
                // and this tick's packet is never recorded.
                var frameCounter = gameData[0][13];
                for (int i = 0; i < gameSockets.Count; i++)
                {
                    if (frameCounter != gameData[i][13])
                    {
                        Console.WriteLine("Out of sync!");
                        gameSockets.ForEach(x => { try { x.Disconnect(reuseSocket: false); } catch (Exception) { }; });
                        return gamePackets;
                    }
                }
                // Recorded before sending, so spectators can still request this tick if a send
                // below fails.
                gamePackets.Add(packet);
                for (int i = 0; i < gameSockets.Count; i++)
                {
                    var gameSocket = gameSockets[i];
                    try
                    {
                        gameSocket.Send(packet);
                    }
                    catch (Exception)
                    {
                        gameSockets.ForEach(x => { try { x.Disconnect(reuseSocket: false); } catch (Exception) { }; });
                        Console.WriteLine("Connection lost!");
                        return gamePackets;
                    }
                }
            }
        }

        /// <summary>
        /// Fills a new array from the platform's cryptographic random number generator; here it is
        /// called with 3001 to make the seed packet.
        /// </summary>
        public static byte[] GenerateRandomKey(int bytes)
        {
            byte[] key = new byte[bytes];
            var provider = System.Security.Cryptography.RandomNumberGenerator.Create();
            provider.GetBytes(key);
            return key;
        }

    }
}
