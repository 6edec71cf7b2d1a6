using System.Collections.Generic;
using Cocoon.Data;

namespace TOAST.RealTime
{
    /// <summary>
    /// A player in the room.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// Owner number of the objects that belong to the room's master; no player has it.
        /// </summary>
        public const byte MasterNr = 0;

        /// <summary>
        /// A player with its number in the room and its info (USER_INFO).
        /// </summary>
        public Player(byte playerNr, DataObject userInfo, bool isLocal, bool isMaster)
        {
            PlayerNr = playerNr;
            UserInfo = userInfo ?? new DataObject();
            IsLocal = isLocal;
            IsMaster = isMaster;
        }

        /// <summary>Number in the room</summary>
        public byte PlayerNr { get; private set; }

        /// <summary>Info the player joined with</summary>
        public DataObject UserInfo { get; private set; }

        /// <summary>True for the player of this client</summary>
        public bool IsLocal { get; private set; }

        /// <summary>True while the player is the room's master</summary>
        public bool IsMaster { get; set; }

        /// <summary>NICK_NAME of the user info, or empty</summary>
        public string NickName
        {
            get
            {
                return UserInfo.ContainsKey((byte)ParameterKey.NICK_NAME) ? UserInfo.GetValue<string>((byte)ParameterKey.NICK_NAME) : string.Empty;
            }
        }
    }

    /// <summary>
    /// The joined room: its players and properties.
    /// </summary>
    public class RoomInfo
    {
        private readonly Dictionary<byte, Player> _players = new Dictionary<byte, Player>();

        /// <summary>Players by number, the local one included</summary>
        public Dictionary<byte, Player> Players
        {
            get { return _players; }
        }

        /// <summary>Room properties (ROOM_INFO)</summary>
        public DataObject Properties { get; private set; } = new DataObject();

        internal void AddNewPlayer(Player player)
        {
            _players[player.PlayerNr] = player;
        }

        internal void RemovePlayer(byte playerNr)
        {
            _players.Remove(playerNr);
        }

        internal void SetRoomProperties(DataObject properties)
        {
            Properties = properties;
        }
    }
}
