/*
 * Runs the LAN server as a separate Mono process for each test, answers its console prompts
 * through redirected standard input and collects its printed lines on a background callback. It
 * then plays game clients and spectators against the server on port 12345 through Peer
 * connections. Assertions check the console lines, the bytes each connection receives and the
 * replay file the server leaves in the test's working folder. One test calls
 * NetworkUtils.GetProcessUsingTcpPort directly in this process instead. Dispose kills the server
 * so that the next test can bind the port again.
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
using MiniLobbyServer;
using Xunit;

namespace Tests
{
    public class LanServerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each server gets an empty folder, and
        /// ReplayOnceTheGameIsLost can expect exactly one replay file in it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The process's output callback thread fills this list and the test thread reads it, so
        /// both sides take its lock.
        /// </summary>
        private readonly List<string> output = new List<string>();
        /// <summary>
        /// Stays null in tests that never start the server; Dispose checks for that.
        /// </summary>
        private Process server;

        // Runs 002's exe under Mono in a folder of its own, with the given typed input.
        private void StartServer(string input)
        {
            // The folder must exist before it can serve as the process's working directory.
            Directory.CreateDirectory(folder);
            // The server assembly is located through a type it defines; the path is quoted so that
            // a path with spaces stays one argument.
            server = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(SocketUtils).Assembly.Location}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            });
            server.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            // The handler is attached before asynchronous reading starts, so no line is lost.
            server.BeginOutputReadLine();
            // All answers are written up front and the server reads them line by line as it
            // prompts, so "5\n2\n" answers the player-count question twice.
            server.StandardInput.Write(input);
            server.StandardInput.Flush();
        }

        /// <summary>
        /// Matches whole lines only, and puts every line seen so far in the failure message.
        /// </summary>
        private void WaitForLine(string line) =>
            Wait.Within20Seconds(() => Lines().Contains(line), $"no line '{line}' in:\n" + string.Join("\n", Lines()));

        private string[] Lines()
        {
            // Returns a copy taken under the lock, so the callback thread can keep adding lines
            // while callers search the copy.
            lock (output) return output.ToArray();
        }

        /// <summary>
        /// A spectator gets this text unchanged, and player i gets it with character 4+i replaced
        /// by '0'; it is 77 characters with its final \0, the length every reader asks for.
        /// </summary>
        private static readonly string CharacterSelect = "000011110000000000000000000000001__________2__________3__________4__________\0";

        // Player i's frame: its character 10+i at 4+i, 20+i in every byte the server should not take from it.
        private static byte[] Frame(int player, byte facing, byte loaded, byte counter)
        {
            // For player 2: every byte is 22, then byte 6 is set to 12, then bytes 10, 12 and 13
            // come from the arguments.
            var frame = Enumerable.Repeat((byte)(20 + player), 22).ToArray();
            frame[4 + player] = (byte)(10 + player);
            frame[10] = facing;
            frame[12] = loaded;
            frame[13] = counter;
            return frame;
        }

        // Connects and reads the greeting, the character-select text and the seed.
        private static Peer Join(out string text, out byte[] seed)
        {
            var peer = Peer.Connect(12345);
            Assert.Equal("u can connect\0", Encoding.UTF8.GetString(peer.Read(14)));
            // This is the reply to the greeting; a peer that sends none has its connection closed,
            // as the silent spectator test shows.
            peer.Send(Frame(0, 1, 1, 0));
            text = Encoding.UTF8.GetString(peer.Read(77));
            seed = peer.Read(3001);
            return peer;
        }

        private static byte[] Tick(Peer player, byte counter)
        {
            // With only one player, the merged frame read back is what the recording stores for
            // that tick, and the spectator and replay tests compare against it.
            player.Send(Frame(0, 1, 1, counter));
            return player.Read(22);
        }

        private byte[] ReplayOnceTheGameIsLost()
        {
            // The file is read half a second after the line appears; Single fails if there is no
            // replay file or more than one.
            WaitForLine("Connection lost!");
            Thread.Sleep(500);
            return File.ReadAllBytes(Directory.GetFiles(folder, "replay*.txt").Single());
        }

        public void Dispose()
        {
            // Kill is followed by WaitForExit, so port 12345 is free once the process has ended;
            // the CollectionBehavior attribute in LobbyClientTests.cs keeps tests from
            // overlapping.
            if (server != null && !server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void AsksAgainUntilOneToFourPlayers()
        {
            // 5 is outside 1-4, so the server repeats its prompt and then takes 2.
            StartServer("5\n2\n");
            WaitForLine("Waiting for 2 players to connect!");
            var lines = Lines();
            Assert.Contains("Please enter a valid number (1,2,3 or 4)", lines);
            Assert.Contains(lines, l => l.StartsWith("Your local IP: "));
        }

        [Fact]
        public void FindsTheProcessListeningOnAPort()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener belongs to this test process, so that process is expected; once the
            // listener stops, no process is found.
            Assert.Equal(Process.GetCurrentProcess().Id, NetworkUtils.GetProcessUsingTcpPort(port).Id);
            listener.Stop();
            Assert.Null(NetworkUtils.GetProcessUsingTcpPort(port));
        }

        [Fact]
        public void StopsWhenNoProcessCanBeNamedForTheTakenPort()
        {
            // Bound but not listening, so netstat names no process for the port; shared with none once bound.
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                holder.Bind(new IPEndPoint(IPAddress.Any, 12345));
                holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                // One player is asked for, but port 12345 is taken, so the server cannot host.
                StartServer("1\n");
                WaitForLine("Unable to identify the process using port 12345");
                // Instead of waiting for a player, the server goes straight to its closing
                // message.
                WaitForLine("No spectators are connected, but if you keep this program open people can connect and watch your last game!");
            }
        }

        [Fact]
        public void HostsPlayersMergingTheirFramesUntilOutOfSync()
        {
            StartServer("3\n");
            WaitForLine("Waiting for 3 players to connect!");
            // All three connect before any greeting is read, and the test expects the i-th
            // connection to get slot i.
            var players = new[] { Peer.Connect(12345), Peer.Connect(12345), Peer.Connect(12345) };
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal("u can connect\0", Encoding.UTF8.GetString(players[i].Read(14)));
                // Each player answers the greeting with a frame for its own slot.
                players[i].Send(Frame(i, 1, 1, 0));
            }
            var seeds = new byte[3][];
            for (int i = 0; i < 3; i++)
            {
                var marked = CharacterSelect.ToCharArray();
                marked[4 + i] = '0';
                Assert.Equal(new string(marked), Encoding.UTF8.GetString(players[i].Read(77)));
                seeds[i] = players[i].Read(3001);
            }
            // All players must share one seed.
            Assert.Equal(seeds[0], seeds[1]);
            Assert.Equal(seeds[0], seeds[2]);

            // Bytes 10 and 12 start at 1: a player's value other than 1 replaces them, and once they are 0
            // the next player's value replaces them whatever it is. The rest comes from the last player.
            var facing = new byte[][] { new byte[] { 1, 0, 5 }, new byte[] { 0, 1, 1 } };
            var loaded = new byte[][] { new byte[] { 3, 1, 1 }, new byte[] { 1, 0, 1 } };
            // Tick 0, byte 10: facing values 1, 0, 5 keep 1, drop to 0, then take 5; byte 12:
            // loading values 3, 1, 1 take 3 and keep it. Tick 1: facing 0, 1, 1 gives 0, then 1;
            // loading 1, 0, 1 gives 0, then 1. Bytes 4-6 hold each player's own character 10+i,
            // bytes 9, 14 and 15 hold the last player's 22, and byte 13 is the shared counter.
            var expected = new byte[][]
            {
                new byte[] { 1, 1, 1, 1, 10, 11, 12, 1, 1, 22, 5, 30, 3, 1, 22, 22, 1, 1, 1, 1, 0, 0 },
                new byte[] { 1, 1, 1, 1, 10, 11, 12, 1, 1, 22, 1, 30, 1, 2, 22, 22, 1, 1, 1, 1, 0, 0 }
            };
            // On each tick all three players send before any of them reads, and every player then
            // gets the same merged frame.
            for (int tick = 0; tick < 2; tick++)
            {
                for (int i = 0; i < 3; i++)
                    players[i].Send(Frame(i, facing[tick][i], loaded[tick][i], (byte)(tick + 1)));
                foreach (var player in players)
                    Assert.Equal(expected[tick], player.Read(22));
            }

            // Players 0 and 1 send counter 3 but player 2 sends 4, so the counters disagree.
            for (int i = 0; i < 3; i++)
                players[i].Send(Frame(i, 1, 1, (byte)(i == 2 ? 4 : 3)));
            WaitForLine("Out of sync!");
            // ReadBytes returns an empty array at end of stream, which means the server closed the
            // player's connection instead of sending a merged frame.
            Assert.Empty(players[0].Read(22));
        }

        [Fact]
        public void ServesSpectatorsTheRecordedTicksAtThePlayersPace()
        {
            // With a single player, each tick's merged frame is built from that player's own
            // frame.
            StartServer("1\n");
            WaitForLine("Waiting for 1 player to connect!");
            var player = Join(out _, out var seed);
            // These two ticks form the recording that the spectators will replay.
            var ticks = new List<byte[]> { Tick(player, 1), Tick(player, 2) };

            // A spectator that does not answer the greeting is dropped; the next ones are still served.
            var silent = Peer.Connect(12345);
            silent.Read(14);
            Assert.Empty(silent.Read(1));

            // Two spectators from one address, each served its own place in the recording.
            var spectators = new[] { Join(out var text, out var spectatorSeed), Join(out _, out var secondSeed) };
            // The spectator's text has no slot marked '0', and both spectators' seeds match the
            // player's.
            Assert.Equal(CharacterSelect, text);
            Assert.Equal(seed, spectatorSeed);
            Assert.Equal(seed, secondSeed);
            // Each frame a spectator sends is answered with the next recorded tick, and each
            // spectator keeps its own place in the recording.
            foreach (var spectator in spectators)
            {
                foreach (var tick in ticks)
                {
                    spectator.Send(Frame(0, 1, 1, 0));
                    Assert.Equal(tick, spectator.Read(22));
                }
            }
            spectators[0].Send(Frame(0, 1, 1, 0));
            // Past the end of the recording, the spectator gets nothing for half a second (Poll
            // takes microseconds), and then exactly the tick the player plays next.
            Assert.False(spectators[0].Socket.Poll(500000, SelectMode.SelectRead));
            Assert.Equal(Tick(player, 3), spectators[0].Read(22));

            // The player leaving ends the game while both spectators are still connected.
            player.Dispose();
            WaitForLine("Connection lost!");
            WaitForLine("please wait, 2 spectators are currently connected.");
            // Past the last recorded tick the spectator is dropped, not kept waiting for the ended game.
            do spectators[0].Send(Frame(0, 1, 1, 0)); while (spectators[0].Read(22).Length == 22);
            // Spectator 0 was dropped, so one spectator remains.
            WaitForLine("please wait, 1 spectators are currently connected.");
            spectators[1].Dispose();
            // Once the last spectator leaves, the server prints its closing message.
            WaitForLine("No spectators are connected, but if you keep this program open people can connect and watch your last game!");
        }

        [Fact]
        public void SavesTheSeedAndEveryTickAsAReplay()
        {
            StartServer("1\n");
            WaitForLine("Waiting for 1 player to connect!");
            var player = Join(out _, out var seed);
            // This is the expected replay file: the seed followed by each tick's merged frame,
            // byte for byte.
            var replay = seed.Concat(Tick(player, 1)).Concat(Tick(player, 2)).ToArray();
            // A zero linger time makes Close reset the connection rather than close it gracefully.
            player.Socket.LingerState = new LingerOption(true, 0);
            player.Dispose();
            Assert.Equal(replay, ReplayOnceTheGameIsLost());
        }

        [Fact]
        public void SavesTheSeedWhenAPlayerLeavesBeforeTheFirstTick()
        {
            StartServer("2\n");
            WaitForLine("Waiting for 2 players to connect!");
            var player = Peer.Connect(12345);
            // The second player reads the greeting, then resets its connection without answering.
            var leaving = Peer.Connect(12345);
            leaving.Read(14);
            leaving.Socket.LingerState = new LingerOption(true, 0);
            leaving.Dispose();
            // The remaining player still gets the text and the seed, and the file then holds only
            // the seed, since no tick was played.
            player.Read(14);
            player.Send(Frame(0, 1, 1, 0));
            player.Read(77);
            var seed = player.Read(3001);
            Assert.Equal(seed, ReplayOnceTheGameIsLost());
        }
    }
}
