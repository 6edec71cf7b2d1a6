// Stands in for the realtime game server's rooms: joining, routed and cached events, leaving, shutdown warning.
using System.Collections.Generic;
using System.Linq;
using Cocoon;
using Cocoon.Data;
using RealtimeMultiplayer.Operations.Response;
using TOAST.RealTime;

namespace GameServer
{
    /// <summary>The room logic of the server stand-in, fed by <see cref="Server.OperationRequest"/>.</summary>
    public sealed class Rooms
    {
        private readonly Server _server;
        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        private int _lastRoomID;

        /// <summary>Handles the requests and departures of <paramref name="server"/>.</summary>
        public Rooms(Server server)
        {
            _server = server;
            server.OperationRequest += Handle;
            server.PeerDisconnected += Leave;
        }

        /// <summary>An open room of that type with a free place, else the ID the next new room gets.</summary>
        public string RoomFor(string roomType)
        {
            lock (_server.SyncRoot)
            {
                return FindOpen(roomType)?.ID ?? "room" + (_lastRoomID + 1);
            }
        }

        /// <summary>Warns every client that the server shuts down in <paramref name="minutes"/> (TTS).</summary>
        public void Shutdown(int minutes)
        {
            var data = new DataObject();
            data.SetInt32((byte)ParameterKey.TTS, minutes);
            _server.Log($"shutdown warning (TTS {minutes}) to every client");
            foreach (Peer peer in _server.Peers)
            {
                _server.SendEvent(peer, (short)OperationEventCode.ShutdownWarning, data);
            }
        }

        private void Handle(Peer peer, short code, DataObject data, SendParameters how)
        {
            var member = peer.Tag as Member;
            switch ((OperationRequestCode)code)
            {
                case OperationRequestCode.Authenticate:
                    peer.Tag = member ?? new Member { Peer = peer, UserID = data.GetValue<string>((byte)ParameterKey.USER_ID) };
                    _server.Log($"peer {peer}: authenticated as '{((Member)peer.Tag).UserID}'");
                    _server.SendResponse(peer, code, new DataObject());
                    break;
                case OperationRequestCode.CreateGame:
                case OperationRequestCode.JoinGame:
                case OperationRequestCode.JoinRandomGame:
                    Join(peer, member, code, data);
                    break;
                case OperationRequestCode.RaiseEvent:
                    Raise(peer, member, code, data, how);
                    break;
                default:
                    Fail(peer, code, ErrorCode.InvalidRequest, "unknown operation " + code);
                    break;
            }
        }

        private void Join(Peer peer, Member member, short code, DataObject data)
        {
            if (member == null || member.Room != null)
            {
                Fail(peer, code, member == null ? ErrorCode.FailToAutenticate : ErrorCode.PeerAlreadyJoined, "not authenticated or in a room");
                return;
            }

            string type = Get(data, ParameterKey.ROOM_TYPE, "default");
            Room room;
            if (code == (short)OperationRequestCode.JoinGame)
            {
                string id = data.GetValue<string>((byte)ParameterKey.GAME_ID);
                if (!_rooms.TryGetValue(id, out room))
                {
                    Fail(peer, code, ErrorCode.RoomNotExist, $"room '{id}' does not exist");
                    return;
                }

                if (room.Players.Count >= room.MaxPlayer)
                {
                    Fail(peer, code, ErrorCode.FailToJoinRoom, $"room '{id}' is full");
                    return;
                }
            }
            else
            {
                room = code == (short)OperationRequestCode.JoinRandomGame ? FindOpen(type) : null;
                if (room == null)
                {
                    int max = Get(data, ParameterKey.MAX_PLAYER, 2);
                    room = new Room { ID = "room" + ++_lastRoomID, Type = type, MaxPlayer = max };
                    room.Info.SetString((byte)ParameterKey.ROOM_TYPE, type);
                    room.Info.SetInt32((byte)ParameterKey.MAX_PLAYER, max);
                    _rooms.Add(room.ID, room);
                    _server.Log($"{room.ID}: created (type '{type}', {max} places)");
                }
            }

            member.Room = room;
            member.Nr = room.NextNr++;
            member.UserInfo = Get(data, ParameterKey.USER_INFO, new DataObject());
            if (room.Players.Count == 0)
            {
                room.MasterNr = member.Nr;
            }

            var answer = new DataObject();
            var entered = new DataObject();
            var joined = new DataObject();
            foreach (Member other in room.Players.Values)
            {
                entered.SetDataObject(other.Nr, other.UserInfo);
            }

            answer.SetString((byte)ParameterKey.GAME_ID, room.ID);
            answer.SetByte((byte)ParameterKey.USER_NUMBER, member.Nr);
            answer.SetBoolean((byte)ParameterKey.GAME_START, member.Nr == room.MasterNr);
            answer.SetDataObject((byte)ParameterKey.USER_INFO, member.UserInfo);
            answer.SetDataObject((byte)ParameterKey.ENTERED_PLAYERS, entered);
            answer.SetDataObject((byte)ParameterKey.ROOM_INFO, room.Info);
            _server.SendResponse(peer, code, answer);
            _server.Log($"{room.ID}: '{member.UserID}' joined as player {member.Nr}, master {room.MasterNr}, {room.Cache.Count} cached");

            joined.SetByte((byte)ParameterKey.USER_NUMBER, member.Nr);
            joined.SetDataObject((byte)ParameterKey.USER_INFO, member.UserInfo);
            foreach (Member other in room.Players.Values)
            {
                _server.SendEvent(other.Peer, (short)OperationEventCode.PlayerJoinGame, joined);
            }

            room.Players.Add(member.Nr, member);
            foreach (DataObject cached in room.Cache)
            {
                _server.SendEvent(peer, (short)OperationEventCode.RaisedGameEvent, cached);
            }
        }

        private void Raise(Peer peer, Member member, short code, DataObject data, SendParameters how)
        {
            Room room = member?.Room;
            if (room == null)
            {
                Fail(peer, code, ErrorCode.RoomNotJoined, "not in a room");
                return;
            }

            IEnumerable<Member> receivers;
            if (data.ContainsKey((byte)ParameterKey.RECIEVER_LIST))
            {
                byte[] list = data.GetValue<byte[]>((byte)ParameterKey.RECIEVER_LIST);
                receivers = room.Players.Values.Where(m => list.Contains(m.Nr));
            }
            else
            {
                switch ((ReceiverGroup)data.GetValue<byte>((byte)ParameterKey.RECIEVER_GROUP))
                {
                    case ReceiverGroup.None: receivers = Enumerable.Empty<Member>(); break;
                    case ReceiverGroup.All: receivers = room.Players.Values; break;
                    case ReceiverGroup.Others: receivers = room.Players.Values.Where(m => m != member); break;
                    case ReceiverGroup.MasterClient: receivers = room.Players.Values.Where(m => m.Nr == room.MasterNr); break;
                    default:
                        Fail(peer, code, ErrorCode.InvalidRecvGroup, "unknown receiver group");
                        return;
                }
            }

            var to = receivers.ToList();
            foreach (Member receiver in to)
            {
                _server.SendEvent(receiver.Peer, (short)OperationEventCode.RaisedGameEvent, data, how);
            }

            var cache = (CacheOperation)data.GetValue<byte>((byte)ParameterKey.CACHE_OPERATION);
            int id = Arg<int>(data, EventParameterKey.NETWORK_ID, -1);
            switch (cache)
            {
                case CacheOperation.Add:
                    room.Cache.Add(data);
                    break;
                case CacheOperation.Remove:
                    string method = Arg<string>(data, EventParameterKey.NETWORK_BEHAVIOURID, null);
                    room.Cache.RemoveAll(c => Arg<int>(c, EventParameterKey.NETWORK_ID, -2) == id
                        && (method == null || Arg<string>(c, EventParameterKey.NETWORK_BEHAVIOURID, null) == method));
                    break;
                case CacheOperation.Update:
                    foreach (DataObject cached in room.Cache.Where(c => Arg<int>(c, EventParameterKey.NETWORK_ID, -2) == id))
                    {
                        cached.GetValue<DataObject>((byte)ParameterKey.EVENT_DATA).SetByte((byte)EventParameterKey.OWNER,
                            Arg<byte>(data, EventParameterKey.OWNER, 0));
                    }

                    break;
            }

            _server.Log($"{room.ID}: player {member.Nr} raised event {(EventCode)data.GetValue<int>((byte)ParameterKey.EVENT)} (network ID {id}) "
                + $"to [{string.Join(",", to.Select(m => m.Nr))}], cache {cache}: {room.Cache.Count} cached");
        }

        private void Leave(Peer peer)
        {
            var member = peer.Tag as Member;
            Room room = member?.Room;
            if (room == null)
            {
                return;
            }

            member.Room = null;
            room.Players.Remove(member.Nr);
            room.Cache.RemoveAll(c => Arg<byte>(c, EventParameterKey.OWNER, 0) == member.Nr);
            if (room.Players.Count == 0)
            {
                _rooms.Remove(room.ID);
            }
            else if (room.MasterNr == member.Nr)
            {
                room.MasterNr = room.Players.Keys.Min();
            }

            var left = new DataObject();
            left.SetByte((byte)ParameterKey.USER_NUMBER, member.Nr);
            left.SetByte((byte)ParameterKey.MASTER_NUMBER, room.MasterNr);
            foreach (Member other in room.Players.Values)
            {
                _server.SendEvent(other.Peer, (short)OperationEventCode.PlayerLeaveGame, left);
            }

            _server.Log($"{room.ID}: player {member.Nr} left, {room.Players.Count} stay, master {room.MasterNr}");
        }

        private Room FindOpen(string type)
        {
            return _rooms.Values.FirstOrDefault(r => r.Type == type && r.Players.Count < r.MaxPlayer);
        }

        private void Fail(Peer peer, short code, ErrorCode error, string message)
        {
            var data = new DataObject();
            data.SetInt16((byte)ParameterKey.ERROR_RESPONSE, (short)error);
            data.SetString((byte)ParameterKey.ERROR_MESSAGE, message);
            _server.SendResponse(peer, code, data);
            _server.Log($"peer {peer}: request {(OperationRequestCode)code} refused, {error}: {message}");
        }

        private static T Get<T>(DataObject data, ParameterKey key, T otherwise)
        {
            return data.ContainsKey((byte)key) && data.GetValue<object>((byte)key) is T value ? value : otherwise;
        }

        private static T Arg<T>(DataObject data, EventParameterKey key, T otherwise)
        {
            return Get(Get(data, ParameterKey.EVENT_DATA, new DataObject()), (ParameterKey)key, otherwise);
        }

        private sealed class Room
        {
            public string ID;
            public string Type;
            public int MaxPlayer;
            public byte NextNr = 1;
            public byte MasterNr;
            public readonly SortedDictionary<byte, Member> Players = new SortedDictionary<byte, Member>();
            public readonly List<DataObject> Cache = new List<DataObject>();
            public readonly DataObject Info = new DataObject();
        }

        private sealed class Member
        {
            public Peer Peer;
            public string UserID;
            public Room Room;
            public byte Nr;
            public DataObject UserInfo;
        }
    }
}
