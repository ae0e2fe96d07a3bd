/*
 * Finds the process listening on a TCP port by running netstat and parsing its text. It picks
 * Windows or Linux arguments by platform, reads all output, then returns the process for the first
 * LISTEN line with a column ending in ":port", or null if none matches.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace MiniLobbyServer
{
    public static class NetworkUtils
    {
        /// <summary>
        /// Asks netstat for the process that listens on the TCP port; null when there is none.
        /// </summary>
        public static Process GetProcessUsingTcpPort(int port)
        {
            var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var netstat = Process.Start(new ProcessStartInfo("netstat", windows ? "-ano -p tcp" : "-tlnp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // Output is read to the end before waiting, so a full redirected buffer cannot stall
            // netstat.
            var output = netstat.StandardOutput.ReadToEnd();
            netstat.WaitForExit();

            // Windows: "TCP 0.0.0.0:12345 0.0.0.0:0 LISTENING 1234"
            // Linux:   "tcp 0 0 0.0.0.0:12345 0.0.0.0:* LISTEN 1234/mono"
            foreach (var line in output.Split('\n'))
            {
                var columns = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // The PID is the last column cut at '/', so "1234/mono" gives 1234 and a plain
                // "1234" stays as it is.
                if (line.Contains("LISTEN") && columns.Any(c => c.EndsWith(":" + port))
                    && int.TryParse(columns.Last().Split('/')[0], out var pid))
                {
                    return Process.GetProcessById(pid);
                }
            }
            return null;
        }
    }
}
