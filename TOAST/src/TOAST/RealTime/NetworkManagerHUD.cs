/*
 * A debug overlay drawn with Unity's immediate-mode GUI for the NetworkManager on the same
 * GameObject. Start caches that manager, and OnGUI then draws each frame a panel chosen from
 * RealTimeNetwork.NetStatus. The Disconnected panel edits the user ID and calls Connect. The
 * RoomAssigned panel shows server and optional statistics fields and calls Disconnect. Rows stack
 * downward from an origin that starts at the inspector offsets.
 */
using System.ComponentModel;
using UnityEngine;

namespace TOAST.RealTime
{
	/// <summary>
	/// Runtime Debugging HUD
	/// </summary>
	[AddComponentMenu("TOAST/Network Manager HUD")]	
	[EditorBrowsable(EditorBrowsableState.Never)]
	[RequireComponent(typeof(NetworkManager))]
    public class NetworkManagerHUD : MonoBehaviour
    {
        public NetworkManager _manager;
        [SerializeField] public bool showGUI = true;
        [SerializeField] public int offsetX;
        [SerializeField] public int offsetY;
        public bool ShowRuntimeGUI = true;


		// debugging information about the HUD
		private string currentScene;
		/// <summary>
		/// Vertical step in pixels between stacked rows.
		/// </summary>
		private readonly int lineInterval = 24;


        void OnGUI()
        {
            // Turning this flag off hides the whole overlay, since nothing below runs.
            if (!ShowRuntimeGUI)
            { return; }

			switch (RealTimeNetwork.NetStatus)
            {
                case Cocoon.NetStates.Disconnected:
                    ShowDisconnectedGUI();
                    break;
                case Cocoon.NetStates.RoomAssigned:
                    ShowConnectedGUI();
                    break;
                // Any other state draws no panel at all.
                default: break;
            }
        }

		/// <summary>
		/// Unity calls this after a scene loads, so currentScene follows scene changes after the
		/// value set in Start.
		/// </summary>
		void OnLevelWasLoaded(int level)
		{
			currentScene = Application.loadedLevelName;
		}

		void ShowConnectedGUI()
        {
			int originX = offsetX;
			int originY = offsetY;

			GUI.Label(new Rect(originX, originY, 200, 20), "Status: " + _manager.NetStatus.ToString());
			// The pre-increment inside each Rect moves the row down before drawing. With offsetY
			// 0, rows land at 0, 24, 48 and 72, and Disconnect lands at 96, or at 264 when the
			// seven statistics rows are shown.
			GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "IP: " + _manager.ServerAddress);
			GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Port: " + _manager.ServerPort);
			GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "IsMaster: " + _manager.IsMaster);


			if (_manager.ShowNetworkStats == true)
			{
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Time Of Last Receive: " + _manager.NetworkStatistic.TimeOfLastReceive);
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Time Of Last Server Sent: " + _manager.NetworkStatistic.LastServerSentTime);
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Time Of Last Ack: " + _manager.NetworkStatistic.TimeOfLastAck);
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Round Trip Time: " + _manager.NetworkStatistic.RoundTripTime);

				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "CRC Error Count: " + _manager.NetworkStatistic.CRCErrorCount);
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Reliable Commands Repeated: " + _manager.NetworkStatistic.ReliableCommandsRepeated);
				GUI.Label(new Rect(originX, originY += lineInterval, 200, 20), "Ack Wait Queue Count: " + _manager.NetworkStatistic.AckWaitQueueCount);
			}

            if (GUI.Button(new Rect(originX, originY += lineInterval, 100, 20), "Disconnect"))
            {
				_manager.Disconnect();
            }
		}

		void ShowDisconnectedGUI()
		{
			// This panel is shifted by a fixed (10, 40) on top of the offsets. With zero offsets,
			// its rows fall at y 40, 64, 88 and 112.
			int originX = 10 + offsetX;
			int originY = 40 + offsetY;

			GUI.Label(new Rect(originX, originY, 200, 20), "Status: " + _manager.NetStatus.ToString());

			GUI.Label(new Rect(originX, originY += lineInterval, 100, 20), "UserID");
			// TextField returns the edited text every frame, so writing it back keeps UserID in
			// step with typing.
			_manager.UserID = GUI.TextField(new Rect(originX, originY += lineInterval, 100, 20), _manager.UserID);

			if (GUI.Button(new Rect(originX, originY += lineInterval, 100, 20), "Connect"))
			{
				_manager.Connect();
			}
		}

        void Start()
        {
            // RequireComponent guarantees the component exists, and this replaces any manager set
            // in the inspector.
            _manager = GetComponent<NetworkManager>();

            currentScene = Application.loadedLevelName;		// records the initial scene
        }
    }
}
