using UnityEngine;

namespace TOAST.RealTime
{
    /// <summary>
    /// Offline: waits until the local player has joined a room and the server time is known,
    /// then loads the online scene (or, when none is set, sets it up in place) and, once that
    /// level is loaded, switches to OnlineState.
    /// </summary>
    public class BeginState : IGameStateBase
    {
        private readonly NetworkManager _manager;
        private bool _loading;

        /// <summary>The state of the manager</summary>
        public BeginState(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>One step of the state</summary>
        public void StateUpdate()
        {
            if (_loading)
            {
                // The level is loaded at the end of the frame that asked for it.
                if (Application.loadedLevelName == _manager.OnlineScene)
                {
                    _manager.SwitchState(new OnlineState(_manager));
                }
                return;
            }

            if (_manager.GameState != GameStates.JOINGAME || _manager.NetStatus != Cocoon.NetStates.Onsync)
            {
                return;
            }

            if (string.IsNullOrEmpty(_manager.OnlineScene))
            {
                _manager.OnLevelWasLoaded();
                _manager.SwitchState(new OnlineState(_manager));
            }
            else
            {
                _loading = true;
                Application.LoadLevel(_manager.OnlineScene);
            }
        }
    }

    /// <summary>
    /// Online: once the connection is gone, leaves the game and goes back offline through the
    /// offline scene (or, when none is set, in place), where the manager starts over in BeginState.
    /// </summary>
    public class OnlineState : IGameStateBase
    {
        private readonly NetworkManager _manager;
        private bool _leaving;

        /// <summary>The state of the manager</summary>
        public OnlineState(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>One step of the state</summary>
        public void StateUpdate()
        {
            if (_leaving || _manager.NetStatus != Cocoon.NetStates.None)
            {
                return;
            }

            _leaving = true;
            _manager.GameState = GameStates.LEAVEGAME;
            if (string.IsNullOrEmpty(_manager.OfflineScene))
            {
                _manager.OnLevelWasLoaded();
            }
            else
            {
                Application.LoadLevel(_manager.OfflineScene);
            }
        }
    }

    /// <summary>
    /// The realtime network as the HUD sees it.
    /// </summary>
    public static class RealTimeNetwork
    {
        /// <summary>The live NetworkManager, or null</summary>
        internal static NetworkManager Manager
        {
            get { return Object.FindObjectOfType<NetworkManager>(); }
        }

        /// <summary>
        /// Disconnected while the connection is None (or there is no manager), RoomAssigned once
        /// the local player is in a room and the connection is Onsync, else the connection's state.
        /// </summary>
        public static Cocoon.NetStates NetStatus
        {
            get
            {
                NetworkManager manager = Manager;
                if (manager == null || manager.NetStatus == Cocoon.NetStates.None)
                {
                    return Cocoon.NetStates.Disconnected;
                }

                Player local = manager.LocalPlayer;
                RoomInfo room = manager._roomInfo;
                if (manager.NetStatus == Cocoon.NetStates.Onsync && local != null && room != null && room.Players.ContainsKey(local.PlayerNr))
                {
                    return Cocoon.NetStates.RoomAssigned;
                }
                return manager.NetStatus;
            }
        }
    }
}
