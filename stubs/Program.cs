// Stand-ins for the outside programs that the lobby client and the LAN server talk to.
//   Stubs.exe lf2 HOST PORT FRAMES CHARACTER [SKIP_AT]   the game client (GameClient.cs)
//   Stubs.exe lobby [PORT] [VERSION]                     the lobby server (LobbyServer.cs)
namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "lf2")
                GameClient.Run(args);
            else if (args[0] == "lobby")
                LobbyServer.Run(args);
        }
    }
}
