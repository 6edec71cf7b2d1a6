// Stands in for the realtime game server: starts its transport, its rooms and its HTTP lobby on 127.0.0.1
// (--port N, default 10000; --lobby-port N, default 10080). Typing `shutdown N` warns every client.
using System;
using System.Threading;

namespace GameServer
{
    /// <summary>Entry point of the server stand-in.</summary>
    public static class Program
    {
        /// <summary>Parses --port and --lobby-port, starts the server and the lobby, and reads commands until killed.</summary>
        public static void Main(string[] args)
        {
            int port = 10000;
            int lobbyPort = 10080;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--lobby-port")
                {
                    lobbyPort = int.Parse(args[i + 1]);
                }
            }

            var server = new Server(port);
            var rooms = new Rooms(server);
            server.Start();
            new Lobby(lobbyPort, server.Port, rooms);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "shutdown" && int.TryParse(words[1], out int minutes))
                {
                    rooms.Shutdown(minutes);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: shutdown N (warns every client: N minutes left)");
                }
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
