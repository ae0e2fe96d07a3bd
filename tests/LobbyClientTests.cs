using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LF2Lobby0._1._4_GUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LobbyClientTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Started only by tests that play the lobby; until then, connection attempts to port 10000
        /// are refused.
        /// </summary>
        private readonly TcpListener lobbyServer = new TcpListener(IPAddress.Loopback, 10000);
        /// <summary>
        /// Every connection a test plays is kept here so that Dispose can close it.
        /// </summary>
        private readonly List<Peer> peers = new List<Peer>();
        /// <summary>
        /// Set on the UI thread by Open; stays null in a test that never opens the form.
        /// </summary>
        private Form1 form;

        public LobbyClientTests()
        {
            Directory.CreateDirectory(folder);
            // Relative paths such as account.txt then land in the test's folder; the current
            // directory is process-wide, so tests that share it cannot run at the same time.
            Environment.CurrentDirectory = folder;
            // Points the Main Server at this machine, as LF2Lobby014GUI.exe.config does for a run.
            var settings = typeof(Form1).Assembly.GetType("LF2Lobby0._1._4_GUI.Properties.Settings").GetProperty("Default");
            ((SettingsBase)settings.GetValue(null))["MainServerAddress"] = "127.0.0.1";
        }

        // Runs Form1 on its own UI thread, as Program's Application.Run does.
        private void Open()
        {
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new Form1();
                // Shown fires after Load, on the form's first display, so once the event is set
                // the form's controls exist.
                form.Shown += (s, e) => shown.Set();
                // Application.Run keeps this thread in the form's message loop until the form
                // closes.
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment, and the apartment must be set
            // before the thread starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.Wait(20000));
        }

        /// <summary>
        /// Invoke runs the delegate on the form's thread and waits for its result, since controls
        /// may only be touched on that thread.
        /// </summary>
        private T OnForm<T>(Func<T> read) => (T)form.Invoke(read);

        /// <summary>
        /// Reads a private instance field by name.
        /// </summary>
        private T Field<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private string[] Status() => OnForm(() => Field<ListBox>("listBoxStatus").Items.Cast<string>().ToArray());

        private void WaitForStatus(string line) =>
            Wait.Within20Seconds(() => Status().Contains(line), $"no '{line}' in: " + string.Join(" | ", Status()));

        // Fills in the form, clicks Create Game and plays the lobby server it connects to (the setting
        // points the Main Server at 127.0.0.1), up to the answer to its version.
        private Peer CreateGame(string gameName, string players, string versionAnswer)
        {
            ClickCreateGame(gameName, players);
            // Pending is polled so that AcceptSocket is called only when a connection is waiting
            // and cannot block the test.
            Wait.Within20Seconds(() => lobbyServer.Pending(), "the client did not connect to the lobby");
            var lobby = new Peer(lobbyServer.AcceptSocket());
            peers.Add(lobby);
            // These are the first bytes the client sends: command 1, then 0, 1, 4 and 0.
            Assert.Equal(new byte[] { 1, 0, 1, 4, 0 }, lobby.Read(5));
            // "ok" lets the client go on; any other answer, such as "0.1.5", ends the attempt with
            // the incompatible-version status.
            Send(lobby, versionAnswer);
            return lobby;
        }

        private void ClickCreateGame(string gameName, string players) => OnForm(() =>
        {
            Field<TextBox>("txtUsername").Text = "bob";
            Field<TextBox>("txtPassword").Text = "pw1";
            Field<TextBox>("txtGameName").Text = gameName;
            Field<ComboBox>("comboPlayers").SelectedItem = players;
            Field<Button>("btnCreateGame").PerformClick();
            // Func needs a result, so the action returns a dummy 0.
            return 0;
        });

        /// <summary>
        /// Sends raw UTF-8 with nothing appended, so these answers carry no \0.
        /// </summary>
        private static void Send(Peer peer, string message) => peer.Send(Encoding.UTF8.GetBytes(message));

        private static void Expect(Peer lobby, int command, string text = "")
        {
            // For command 5 with ",g1,2,\0" that is 8 bytes, the 5 followed by the 7 characters;
            // with no text, only the command byte is read.
            var message = new[] { (byte)command }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            Assert.Equal(message, lobby.Read(message.Length));
        }

        private Peer SignInAndCreate(Peer lobby, string gameName, string players)
        {
            // Sign-in is command 3 with the form's username and password and is answered
            // "name,ok"; create-game is command 5 and is answered "ok".
            Expect(lobby, 3, ",bob,pw1\0");
            Send(lobby, "bob,ok");
            Expect(lobby, 5, $",{gameName},{players},\0");
            Send(lobby, "ok");
            Peer gameClient = null;
            Wait.Within20Seconds(() =>
            {
                // Connect is refused until the client listens on 12345, so it is retried every 50
                // ms until it succeeds.
                try { gameClient = Peer.Connect(12345); }
                catch (SocketException) { }
                return gameClient != null;
            }, "the client did not open port 12345");
            // Command 7 carries no text; it is read only after the game client connects, which
            // says nothing about when it was sent.
            Expect(lobby, 7);
            peers.Add(gameClient);
            return gameClient;
        }

        // Form1 keeps its connections in static fields: the game's tasks must end before the next test.
        public void Dispose()
        {
            // Closing the connections lets the form's game tasks see them drop.
            peers.ForEach(peer => peer.Dispose());
            Thread.Sleep(1000);
            // Close must run on the form's thread, where it ends Application.Run.
            form?.Invoke(new MethodInvoker(form.Close));
            // Frees port 10000 for the next test's listener.
            lobbyServer.Stop();
        }

        [Fact]
        public void OpensWithTheServersPlayersAndSavedAccount()
        {
            // The file is written before the form opens, so the form fills in the name and
            // password from it, split at the comma.
            File.WriteAllText("account.txt", "alice,secret1");
            Open();
            OnForm(() =>
            {
                var servers = Field<ComboBox>("serverList");
                // The form starts with six servers, the first one selected, and two players
                // picked.
                Assert.Equal(6, servers.Items.Count);
                Assert.Equal(0, servers.SelectedIndex);
                Assert.Equal("2", Field<ComboBox>("comboPlayers").SelectedItem);
                Assert.Equal("alice", Field<TextBox>("txtUsername").Text);
                Assert.Equal("secret1", Field<TextBox>("txtPassword").Text);
                return 0;
            });
        }

        /// <summary>
        /// Each row lists every status line expected, one for each invalid field and in that order;
        /// the lobby listener is never started here.
        /// </summary>
        [Theory]
        [InlineData("", "123456789012345", "", new[] { "Invalid username", "Invalid password", "Invalid game name" })]
        [InlineData("!!!", "secret1", "a,b", new[] { "Invalid username", "Invalid game name" })]
        [InlineData("alice", "secret1", "12345678901234567890123456789012", new[] { "Invalid game name" })]
        public void CreateGameRejectsInvalidFields(string username, string password, string gameName, string[] lines)
        {
            Open();
            OnForm(() =>
            {
                Field<TextBox>("txtUsername").Text = username;
                Field<TextBox>("txtPassword").Text = password;
                Field<TextBox>("txtGameName").Text = gameName;
                Field<Button>("btnCreateGame").PerformClick();
                return 0;
            });
            // The status list must match exactly, so nothing besides the invalid-field lines may
            // be logged.
            Assert.Equal(lines, Status());
            // The setup panel stays enabled so that the fields can be corrected.
            Assert.True(OnForm(() => Field<Panel>("setupPanel").Enabled));
        }

        [Fact]
        public void SignsInCreatesStartsAndRelaysAGame()
        {
            lobbyServer.Start();
            Open();
            var lobby = CreateGame("g1", "4", "ok");
            var gameClient = SignInAndCreate(lobby, "g1", "4");
            // After a successful sign-in, the form replaces account.txt with the name and password
            // it used.
            Assert.Equal("bob,pw1", File.ReadAllText("account.txt"));

            // After "ok", players come as "number:name:flag"; flag 1 and flag 0 give the two
            // status lines below.
            Send(lobby, "ok,1:bob:1,2:guest2:0");
            WaitForStatus("bob is ready .");
            WaitForStatus("guest2 is not ready .");
            Send(lobby, "allready");
            // "allready" makes the form send command 9, and "start" makes it greet the game
            // client.
            Expect(lobby, 9);
            Send(lobby, "start");
            Assert.Equal("u can connect\0", Encoding.UTF8.GetString(gameClient.Read(14)));

            // Each game-client packet goes to the lobby as bytes 4, 10, 12 and 13, a 0 sent as 0xFF.
            var frame = Enumerable.Repeat((byte)2, 22).ToArray();
            frame[4] = 5;
            frame[10] = 0;
            frame[13] = 1;
            gameClient.Send(frame);
            // Here the lobby gets byte 4's 5, byte 10's 0 sent as 0xFF, byte 12's 2 and counter 1.
            Assert.Equal(new byte[] { 5, 0xFF, 2, 1 }, lobby.Read(4));
            // Anything but 7 bytes passes through, 0xFF back to 0.
            lobby.Send(9, 0xFF, 8);
            Assert.Equal(new byte[] { 9, 0, 8 }, gameClient.Read(3));

            // 7 bytes are put in the client's last packet at 4-7, 10 and 12.
            frame[13] = 2;
            gameClient.Send(frame);
            Assert.Equal(new byte[] { 5, 0xFF, 2, 2 }, lobby.Read(4));
            lobby.Send(7, 0xFF, 0xFF, 0xFF, 3, 4, 1);
            var expected = (byte[])frame.Clone();
            expected[4] = 7;
            expected[5] = expected[6] = expected[7] = 0;
            expected[10] = 3;
            expected[12] = 4;
            // The lobby's 7, 0xFF, 0xFF, 0xFF, 3, 4 become 7, 0, 0, 0 at bytes 4-7, 3 at byte 10
            // and 4 at byte 12; every other byte stays as the client last sent it, counter 2
            // included.
            Assert.Equal(expected, gameClient.Read(22));
            // Counter 2 follows 1 and the last byte is 1, so there is no out-of-sync line yet.
            Assert.DoesNotContain("The game appears to be out of sync!", Status());

            frame[13] = 4;
            gameClient.Send(frame);
            lobby.Read(4);
            // This time counter 4 skips 3 and the last byte is 2, which brings the out-of-sync
            // line.
            lobby.Send(7, 0xFF, 0xFF, 0xFF, 3, 4, 2);
            gameClient.Read(22);
            WaitForStatus("The game appears to be out of sync!");
        }

        [Fact]
        public void ReportsEachFailureAndCreatesAGameAgain()
        {
            // The listener is not started yet, so the connection is refused.
            Open();
            ClickCreateGame("g1", "2");
            WaitForStatus("Unable to connect to the server, please try again.");

            lobbyServer.Start();
            var lobby = CreateGame("g1", "2", "ok");
            Expect(lobby, 3, ",bob,pw1\0");
            // The lobby closes right after the sign-in message.
            lobby.Dispose();
            WaitForStatus("Connection lost!");

            lobby = CreateGame("g1", "2", "ok");
            Expect(lobby, 3, ",bob,pw1\0");
            // The sign-in answer is "fail" after the name.
            Send(lobby, "bob,fail");
            WaitForStatus("Invalid username/password or account is in use, please try again.");

            lobby = CreateGame("g1", "2", "ok");
            Expect(lobby, 3, ",bob,pw1\0");
            Send(lobby, "bob,ok");
            Expect(lobby, 5, ",g1,2,\0");
            // The create-game answer is "fail".
            Send(lobby, "fail");
            WaitForStatus("Unable to create game please try again.");

            // The game client drops, twice: port 12345 must be free again for the second game.
            for (int i = 0; i < 2; i++)
            {
                lobby = CreateGame("g1", "2", "ok");
                SignInAndCreate(lobby, "g1", "2").Dispose();
                WaitForStatus("Connection lost!");
            }

            // Any version answer other than "ok" makes the form give up.
            CreateGame("g1", "2", "0.1.5");
            WaitForStatus("This version is not compatible with this server!");
        }
    }
}
