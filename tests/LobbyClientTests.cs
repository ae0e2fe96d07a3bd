using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
        private Form1 form;

        public LobbyClientTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        // Runs Form1 on its own UI thread, as Program's Application.Run does.
        private void Open()
        {
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new Form1();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.Wait(20000));
        }

        private T OnForm<T>(Func<T> read) => (T)form.Invoke(read);

        private T Field<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private string[] Status() => OnForm(() => Field<ListBox>("listBoxStatus").Items.Cast<string>().ToArray());

        public void Dispose()
        {
            form?.Invoke(new MethodInvoker(form.Close));
        }

        [Fact]
        public void OpensWithTheServersPlayersAndSavedAccount()
        {
            File.WriteAllText("account.txt", "alice,secret1");
            Open();
            OnForm(() =>
            {
                var servers = Field<ComboBox>("serverList");
                Assert.Equal(6, servers.Items.Count);
                Assert.Equal(0, servers.SelectedIndex);
                Assert.Equal("2", Field<ComboBox>("comboPlayers").SelectedItem);
                Assert.Equal("alice", Field<TextBox>("txtUsername").Text);
                Assert.Equal("secret1", Field<TextBox>("txtPassword").Text);
                return 0;
            });
        }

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
            Assert.Equal(lines, Status());
            Assert.True(OnForm(() => Field<Panel>("setupPanel").Enabled));
        }
    }
}
