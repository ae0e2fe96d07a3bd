/*
 * Validates the setup form, then on a background task connects to the chosen server and steps
 * through a numeric state machine held in MainServerState: version handshake (1), login (3), game
 * creation (7), ready lobby (10) and packet relay (11). Once the game exists, a second task waits
 * on local port 12345 for the LF2 client, sends the server a four-byte summary of each packet it
 * receives, and keeps the last packet so state 11 can patch server data into it. Both tasks share
 * the static sockets, MainServerState and lastLf2Packet, and all UI changes from them go through
 * Invoke. State 0 marks a torn-down connection, so whichever side fails first reports the loss and
 * the other exits quietly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LF2Lobby0._1._4_GUI.Properties;

namespace LF2Lobby0._1._4_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shared by the receive loop and the LF2 task: 0 means torn down or idle, 1 awaits the
        /// version reply, 3 the login reply, 7 game creation, 10 the ready lobby, and 11 relays
        /// packets to LF2.
        /// </summary>
        private static int MainServerState = 0;
        /// <summary>
        /// Static so both background tasks use the same sockets; ResetProgram and the LF2 task's
        /// error path close both.
        /// </summary>
        private static Socket mainServer, lf2;

        /// <summary>
        /// Set when "allready" arrives so later "ok" ready lists stop redrawing the status list.
        /// </summary>
        private bool gameStarting = false;

        /// <summary>
        /// The cast value is the first byte of each packet sent to the server; this form sends
        /// Init, Login, CreateGame, LF2Ready and StartGame.
        /// </summary>
        private enum Command
        {
            Init = 1,
            GetList = 2,
            Login = 3,
            CreateAccount = 4,
            CreateGame = 5,
            LeaveGame = -2,
            JoinLobby = 6,
            LeaveLobby = -1,
            LF2Ready = 7,
            LF2NotReady = 8,
            StartGame = 9
        }

        /// <summary>
        /// Item1 is the display name (see DisplayMember), Item2 the address and Item3 the port; the
        /// first entry takes its address from application settings.
        /// </summary>
        public List<Tuple<string, string, int>> servers = new List<Tuple<string, string, int>>()
        {
            new Tuple<string, string, int>("Main Server (UK)", Settings.Default.MainServerAddress, 10000),
            new Tuple<string, string, int>("Signapore", "203.0.113.1", 10000),
            new Tuple<string, string, int>("New York", "203.0.113.2", 10000),
            new Tuple<string, string, int>("London", "203.0.113.3", 10000),
            new Tuple<string, string, int>("Lithuania", "203.0.113.4", 10000),
            new Tuple<string, string, int>("Moscow", "203.0.113.5", 10000)
        };

        public Form1()
        {
            InitializeComponent();

            // Binding the tuples makes SelectedItem return the whole tuple, which the click
            // handler reads for address and port.
            serverList.DataSource = servers;
            serverList.DisplayMember = "Item1";

            if (serverList.Items.Count > 0)
            {
                serverList.SelectedIndex = 0;
            }

            if (comboPlayers.Items.Count > 0)
            {
                comboPlayers.SelectedIndex = 0;
            }

            // parse config and set text
            try
            {
                // account.txt holds "username,password" as written after a successful login;
                // ValidateText keeps commas out of both, so a saved file splits into exactly two
                // parts, and a missing or unreadable file is ignored.
                var account = File.ReadAllText("account.txt").Split(',');
                if (account.Length == 2)
                {
                    txtUsername.Text = account[0];
                    txtPassword.Text = account[1];
                    txtGameName.Select();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Disables the setup panel while it runs; every failed check adds a message before the
        /// panel is re-enabled, so the user sees all problems at once.
        /// </summary>
        private void btnCreateGame_Click(object sender, EventArgs e)
        {
            bool failedValidation = false;
            setupPanel.Enabled = false;
            listBoxStatus.Items.Clear();

            if (!ValidateText(txtUsername.Text))
            {
                listBoxStatus.Items.Add("Invalid username");
                failedValidation = true;
            }

            if (!ValidateText(txtPassword.Text))
            {
                listBoxStatus.Items.Add("Invalid password");
                failedValidation = true;
            }

            if (!ValidateGameText(txtGameName.Text))
            {
                listBoxStatus.Items.Add("Invalid game name");
                failedValidation = true;
            }

            if (comboPlayers.SelectedItem == null)
            {
                listBoxStatus.Items.Add("You must select the number of players");
                failedValidation = true;
            }

            if (serverList.SelectedItem == null)
            {
                AddStatus("Invalid server selection, please select a server and try again.");
                failedValidation = true;
            }

            // Catches a selection that is not a server tuple, which the null check above would let
            // through.
            var item = serverList.SelectedItem as Tuple<string, string, int>;
            if (item == null)
            {
                AddStatus("Invalid server selection, please select a server and try again");
                failedValidation = true;
            }

            if (failedValidation)
            {
                setupPanel.Enabled = true;
                return;
            }

            var username = txtUsername.Text;
            var password = txtPassword.Text;
            var gameName = txtGameName.Text;
            // comboPlayers only holds "2", "3" and "4", so the parse cannot fail once a selection
            // exists.
            int playerCount = int.Parse(comboPlayers.SelectedItem as string);

            string serverAddress = item.Item2;
            int serverPort = item.Item3;

            // Still on the UI thread here, so Items can be changed directly; inside Task.Run,
            // AddStatus is used instead.
            listBoxStatus.Items.Add("Connecting please wait...");
            Task.Run(() =>
            {
                try
                {
                    mainServer = SocketFrame.CreateConnection(serverAddress, serverPort);
                }
                catch (Exception)
                {
                    ResetProgram();
                    AddStatus("Unable to connect to the server, please try again.");
                    return;
                }

                MainServerState = 1;
                AddStatus("Connected, sending version information.");

                // send initial packet
                byte[] initialRequest = { (byte)Command.Init, 0, 1, 4, 0x00 };  // 0.1.4 of program
                mainServer.Send(initialRequest);

                byte[] lastLf2Packet = null;
                byte[] data = new byte[8192];
                // Each Receive is treated as one whole message; states 1 to 10 read it as UTF-8
                // text, while state 11 works on the raw bytes.
                while (mainServer != null && SocketFrame.IsConnected(mainServer))
                {
                    try
                    {
                        int length = mainServer.Receive(data);
                        string response = System.Text.Encoding.UTF8.GetString(data.Take(length).ToArray());

                        switch (MainServerState)
                        {
                            case 1: // wait for init
                                if (response == "ok")
                                {
                                    gameStarting = false;
                                    MainServerState = 3;

                                    Login(username, password);
                                }
                                else
                                {
                                    ResetProgram();
                                    AddStatus("This version is not compatible with this server!");
                                }
                                break;

                            case 3: // wait for login
                                // Empty entries are dropped, so a reply like "a,ok" gives parts[1]
                                // "ok"; a reply with fewer than two parts throws, which the outer
                                // catch turns into "Connection lost!".
                                var parts = response.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                if (parts[1] == "ok")
                                {

                                    // Credentials are saved only after the server accepts them,
                                    // for the constructor to preload next time.
                                    File.WriteAllText("account.txt", username + "," + password);

                                    AddStatus("Login successful! Welcome " + username);
                                    AddStatus($"Creating a {playerCount} player game called '{gameName}...");
                                    MainServerState = 7;

                                    // ,Game Name,num

                                    var packet = new List<byte> { (byte)Command.CreateGame };
                                    // For a game "Arena" with 2 players the packet is byte 5
                                    // followed by ",Arena,2," and a zero byte; ValidateGameText
                                    // bans commas so the fields stay separable.
                                    var toSend = $",{gameName},{playerCount},\0";
                                    packet.AddRange(System.Text.Encoding.UTF8.GetBytes(toSend));
                                    mainServer.Send(packet.ToArray());
                                }
                                else
                                {
                                    ResetProgram();
                                    AddStatus("Invalid username/password or account is in use, please try again.");
                                }

                                break;

                            case 7: // wait for game to be created
                                if (response == "ok")
                                {
                                    AddStatus("Game created, have some friends join now!");
                                    MainServerState = 10;

                                    Task.Run(() =>
                                    {
                                        byte[] lf2Data = new byte[8192];
                                        // The using block disposes the listener right after the
                                        // first Accept, so only the first client to connect is
                                        // served; the accepted socket stays open.
                                        using (var listener = SocketFrame.CreateListener(12345, 10))
                                        {
                                            lf2 = listener.Accept();
                                        }

                                        // Tells the server this player is ready only once the
                                        // local LF2 client has connected.
                                        mainServer.Send(new byte[] { (byte)Command.LF2Ready });

                                        while (true)
                                        {
                                            try
                                            {
                                                int lf2Length = lf2.Receive(lf2Data);
                                                // A zero-length receive means the client closed the
                                                // socket; throwing sends it down the same teardown
                                                // path as a real socket error.
                                                if (lf2Length == 0)
                                                {
                                                    // the game client has closed the connection
                                                    throw new SocketException((int)SocketError.ConnectionReset);
                                                }
                                                // Saved as the template that state 11 patches before
                                                // sending it back to LF2.
                                                lastLf2Packet = lf2Data.Take(lf2Length).ToArray();

                                                // Takes bytes at offsets 4, 10, 12 and 13 and turns
                                                // each zero into 0xFF; for example 00 03 02 00 is
                                                // sent as FF 03 02 FF, and state 11 maps 0xFF back
                                                // to zero.
                                                byte[] player = new List<byte>
                                                { 
                                                    lf2Data[4], // character selected
                                                    lf2Data[10], // colour
                                                    lf2Data[12], // count of player spots
                                                    lf2Data[13], // team
                                                }.Select(b => b == 0x00 ? (byte)0xFF : b).ToArray();

                                                mainServer.Send(player);
                                            }
                                            catch (Exception)
                                            {
                                                // State 0 means the main loop or ResetProgram has
                                                // already closed everything and reported the loss.
                                                if (MainServerState == 0)
                                                {
                                                    // the lost server has already been reported
                                                    break;
                                                }
                                                MainServerState = 0;
                                                SocketFrame.CloseConnection(mainServer);
                                                SocketFrame.CloseConnection(lf2);
                                                EnableSetupPanel();
                                                AddStatus("Connection lost!");
                                                break;
                                            }
                                        }
                                    });

                                    AddStatus("Please open LF2 and connect to 127.1");
                                    AddStatus("Game will automatically start once all players are ready");
                                }
                                else
                                {
                                    ResetProgram();
                                    AddStatus("Unable to create game please try again.");
                                }

                                break;

                            case 10: // waiting for mass ready

                                var msgs = response.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                // On "allready" the list is cleared and StartGame sent; the
                                // server's later "start" then switches this loop to relay mode.
                                if (msgs[0] == "allready")
                                {
                                    ClearStatus();
                                    gameStarting = true;

                                    AddStatus("All players are ready, game starting");
                                    mainServer.Send(new byte[] { (byte)Command.StartGame });

                                }
                                else if (msgs[0] == "start")
                                {
                                    MainServerState = 11;
                                    // Tells the waiting LF2 client it may proceed; from now on
                                    // server packets are relayed to it.
                                    lf2.Send(System.Text.Encoding.UTF8.GetBytes("u can connect\0"));
                                }
                                else if (msgs[0] == "ok" && !gameStarting)
                                {
                                    // Removes the previous ready lines, recognised by the trailing
                                    // " ." added below; indices are removed last-first so earlier
                                    // removals do not shift later ones.
                                    listBoxStatus.Invoke(new MethodInvoker(() => 
                                    {
                                        List<int> itemsToRemove = new List<int>();
                                        for (int i = 0; i < listBoxStatus.Items.Count; i++)
                                        {
                                            if (((string)listBoxStatus.Items[i]).EndsWith(" ."))
                                            {
                                                itemsToRemove.Add(i);
                                            }
                                        }

                                        itemsToRemove.Reverse();
                                        foreach (int index in itemsToRemove)
                                        {
                                            listBoxStatus.Items.RemoveAt(index);
                                        }
                                    }));

                                    // show who is ready or not
                                    for (int i = 1; i < msgs.Length; i++)
                                    {
                                        // Each entry after the first is colon-separated with the
                                        // name at index 1 and the ready flag at index 2, so
                                        // "0:Bob:1" shows "Bob is ready .".
                                        var m = msgs[i].Split(':');
                                        var playerName = m[1];
                                        var isready = (int.Parse(m[2]) == 1) ? "is ready" : "is not ready";
                                        AddStatus($"{playerName} {isready} .");
                                    }
                                }

                                break;

                            case 11:
                                // Reverses the zero-to-0xFF mapping on the raw bytes received from
                                // the server.
                                var pData = data.Take(length).Select(b => b == 0xFF ? (byte)0x00 : b).ToArray();
                                byte[] modified = null;

                                // A seven-byte message patches the saved LF2 packet: bytes 0–3 go
                                // to offsets 4–7, byte 4 to 10, byte 5 to 12, and byte 6 equal to
                                // 2 warns of desync; other lengths are forwarded as they are. It
                                // needs LF2 to have sent at least one packet first.
                                if (pData.Length == 7)
                                {
                                    modified = (byte[])lastLf2Packet.Clone();
                                    modified[4] = pData[0];
                                    modified[5] = pData[1];
                                    modified[6] = pData[2];
                                    modified[7] = pData[3];
                                    modified[10] = pData[4];
                                    modified[12] = pData[5];

                                    if (pData[6] == 2)
                                    {
                                        AddStatus("The game appears to be out of sync!");
                                    }

                                    // The mapping runs again over the whole clone, so any 0xFF in
                                    // the saved packet also reaches LF2 as zero.
                                    lf2.Send(modified.Select(b => b == 0xFF ? (byte)0x00 : b).ToArray());
                                }
                                else
                                {
                                    lf2.Send(pData);
                                }
                                break;
                        }

                    }
                    catch (Exception)
                    {
                        // server disconnected
                        break;
                    }
                }

                // the server has disconnected or sent a reply that could not be read
                if (MainServerState != 0)
                {
                    ResetProgram();
                    AddStatus("Connection lost!");
                }
            });
        }

        /// <summary>
        /// Always uses Invoke because it is only called from the background task.
        /// </summary>
        private void ClearStatus()
        {
            listBoxStatus.Invoke(new MethodInvoker(() => listBoxStatus.Items.Clear()));
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from a background task, so the panel is
        /// only touched there.
        /// </summary>
        private void EnableSetupPanel()
        {
            if (InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => EnableSetupPanel()));
                return;
            }
            setupPanel.Enabled = true;
        }

        /// <summary>
        /// Accepts 1 to 14 letters, digits or spaces, ignoring case; "Bob 2" passes, while "bob_2"
        /// and whitespace-only text fail, keeping commas out of the login packet.
        /// </summary>
        private bool ValidateText(string text)
        {
            return !(string.IsNullOrWhiteSpace(text) || text.Length > 14 || !System.Text.RegularExpressions.Regex.IsMatch(text, "^[a-z0-9 ]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }

        private bool ValidateGameText(string text)
        {
            // Accepts 1 to 31 characters of any kind except a comma, the field separator in the
            // CreateGame packet.
            return !(string.IsNullOrWhiteSpace(text) || text.Length < 1 || text.Length > 31 || text.Contains(","));
        }

        /// <summary>
        /// Sends byte 3 followed by ",username,password" and a zero byte; the receive loop, already
        /// in state 3, handles the reply.
        /// </summary>
        private void Login(string username, string password)
        {
            AddStatus("Logging in...");

            var packet = new List<byte> { (byte)Command.Login };
            packet.AddRange(System.Text.Encoding.UTF8.GetBytes($",{username},{password}\0"));
            mainServer.Send(packet.ToArray());
        }

        /// <summary>
        /// Sets the state to 0 before closing the sockets, so the LF2 task's catch sees it and
        /// exits without a second report.
        /// </summary>
        private void ResetProgram()
        {
            if (InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => ResetProgram()));
                return;
            }

            MainServerState = 0;

            SocketFrame.CloseConnection(mainServer);
            SocketFrame.CloseConnection(lf2);

            setupPanel.Enabled = true;
        }

        /// <summary>
        /// Invoke blocks the calling task until the line is added, and setting TopIndex scrolls the
        /// list to the newest message.
        /// </summary>
        private void AddStatus(string message)
        {
            listBoxStatus.Invoke(new MethodInvoker(() => 
            { 
                listBoxStatus.Items.Add(message); 
                listBoxStatus.TopIndex = listBoxStatus.Items.Count - 1;
            }));
        }
    }
}
