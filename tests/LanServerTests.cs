using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MiniLobbyServer;
using Xunit;

namespace Tests
{
    public class LanServerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<string> output = new List<string>();
        private Process server;

        // Runs 002's exe under Mono in a folder of its own, with the given typed input.
        private void StartServer(string input)
        {
            Directory.CreateDirectory(folder);
            server = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(SocketUtils).Assembly.Location}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            });
            server.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            server.BeginOutputReadLine();
            server.StandardInput.Write(input);
            server.StandardInput.Flush();
        }

        private void WaitForLine(string line)
        {
            var watch = Stopwatch.StartNew();
            while (!Lines().Contains(line))
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, $"no line '{line}' in:\n" + string.Join("\n", Lines()));
                Thread.Sleep(50);
            }
        }

        private string[] Lines()
        {
            lock (output) return output.ToArray();
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
                server.Kill();
        }

        [Fact]
        public void AsksAgainUntilOneToFourPlayers()
        {
            StartServer("5\n2\n");
            WaitForLine("Waiting for 2 players to connect!");
            var lines = Lines();
            Assert.Contains("Please enter a valid number (1,2,3 or 4)", lines);
            Assert.Contains(lines, l => l.StartsWith("Your local IP: "));
        }

        [Fact]
        public void FindsTheProcessListeningOnAPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Equal(Process.GetCurrentProcess().Id, NetworkUtils.GetProcessUsingTcpPort(port).Id);
            listener.Stop();
            Assert.Null(NetworkUtils.GetProcessUsingTcpPort(port));
        }
    }
}
