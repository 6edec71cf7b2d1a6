// Stands in for the realtime game server's HTTP lobby: it points a client at this game server and a room.
using System;
using System.Net;
using System.Text;
using System.Threading;
using RealtimeMultiplayer.Operations.Response;

namespace GameServer
{
    /// <summary>Answers <c>GET /lobby/v1/game/room/{appkey}/{userID}?roomType=T</c> with this server and a room.</summary>
    public sealed class Lobby : IDisposable
    {
        private const string Path = "/lobby/v1/game/room/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Rooms _rooms;
        private readonly int _gamePort;

        /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>.</summary>
        public Lobby(int port, int gamePort, Rooms rooms)
        {
            _rooms = rooms;
            _gamePort = gamePort;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "lobby" }.Start();
            Console.WriteLine("[lobby] listening on http://127.0.0.1:" + port + Path);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request)
        {
            string path = request.RawUrl.Split('?')[0];
            string[] parts = path.StartsWith(Path) ? path.Substring(Path.Length).Split('/') : new string[0];
            if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                Console.WriteLine("[lobby] GET " + request.RawUrl + " refused: no app key or user ID");
                return "{\"header\":{\"resultCode\":" + (int)ErrorCode.InvalidRequest
                    + ",\"resultMessage\":\"app key and user ID are required\",\"successful\":false}}";
            }

            string roomID = _rooms.RoomFor(request.QueryString["roomType"] ?? "default");
            Console.WriteLine("[lobby] GET " + request.RawUrl + " -> 127.0.0.1:" + _gamePort + " room " + roomID);
            return "{\"header\":{\"resultCode\":0,\"resultMessage\":\"OK\",\"successful\":true},"
                + "\"gameServerInfo\":{\"ip\":\"127.0.0.1\",\"port\":\"" + _gamePort + "\",\"roomID\":\"" + roomID + "\"}}";
        }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            _listener.Close();
        }
    }
}
