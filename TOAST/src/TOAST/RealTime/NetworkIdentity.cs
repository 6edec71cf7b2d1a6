using System.Collections.Generic;
using UnityEngine;

namespace TOAST.RealTime
{
    /// <summary>
    /// Makes a GameObject a network object: its ID is the same on every client, and its
    /// NetworkBehaviours are addressed by behaviour ID.
    /// </summary>
    [AddComponentMenu("TOAST/Network Identity")]
    public class NetworkIdentity : MonoBehaviour
    {
        [SerializeField]
        private string _assetID = string.Empty;

        [SerializeField]
        private bool _belongToMaster;

        private int _id = -1;

        /// <summary>Network ID; below 0 until assigned</summary>
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>Key of the spawn prefab this object was made from</summary>
        public string AssetID
        {
            get { return _assetID; }
            set { _assetID = value; }
        }

        /// <summary>Number of the owning player; Player.MasterNr for the master's objects</summary>
        public byte OwnerPlayerNr { get; set; }

        /// <summary>The object belongs to the room's master, whoever that is</summary>
        public bool BelongToMaster
        {
            get { return _belongToMaster; }
            set { _belongToMaster = value; }
        }

        /// <summary>The ID was handed out from the master's range</summary>
        public bool IsMasterObjectId
        {
            get { return NetworkIdentityIDs.IsMasterObjectId(_id); }
        }

        /// <summary>A player, not the master, holds the authority</summary>
        public bool LocalPlayerAuthority { get; set; }

        /// <summary>The object's behaviours by behaviour ID, filled on registering</summary>
        public Dictionary<int, NetworkBehaviour> Behaviors { get; internal set; } = new Dictionary<int, NetworkBehaviour>();
    }

    /// <summary>
    /// Base of the components whose state the NetworkManager sends from the authority and
    /// applies on the other clients.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity _identity;
        private float _lastSendTime = float.MinValue;
        private bool _initialState = true;

        /// <summary>Behaviour ID within its identity</summary>
        public int ID { get; internal set; }

        /// <summary>True until the first state was sent or received</summary>
        public bool InitialState
        {
            get { return _initialState; }
            set { _initialState = value; }
        }

        private NetworkIdentity Identity
        {
            get
            {
                if (_identity == null)
                {
                    _identity = GetComponent<NetworkIdentity>();
                }
                return _identity;
            }
        }

        /// <summary>
        /// This client sends the object's state: its local player owns it, or it belongs to the
        /// master, no player holds it and the local player is the master.
        /// </summary>
        public bool hasAuthority
        {
            get
            {
                NetworkManager manager = RealTimeNetwork.Manager;
                Player local = manager == null ? null : manager.LocalPlayer;
                return local != null && Identity != null &&
                    (Identity.OwnerPlayerNr == local.PlayerNr || (Identity.BelongToMaster && !Identity.LocalPlayerAuthority && local.IsMaster));
            }
        }

        /// <summary>The object is registered as a network object</summary>
        public bool isNetworkActive
        {
            get
            {
                NetworkIdentity registered;
                return Identity != null &&
                    NetworkIdentityManager.Networkidentities.TryGetValue(Identity.ID, out registered) && registered == Identity;
            }
        }

        /// <summary>Channel the state is sent on</summary>
        public virtual byte GetNetworkChannel()
        {
            return 0;
        }

        /// <summary>Seconds between two sends of the state</summary>
        public virtual float GetNetworkSendInterval()
        {
            return 0.1f;
        }

        /// <summary>Delivery of the state</summary>
        public virtual Cocoon.QosType GetQoS()
        {
            return Cocoon.QosType.Reliable;
        }

        /// <summary>Writes the state into data; nothing written means nothing is sent.</summary>
        public virtual bool OnSerialize(Cocoon.Data.DataObject data, bool initialState)
        {
            return false;
        }

        /// <summary>Applies a state written by OnSerialize on another client.</summary>
        public virtual void OnDeserialize(Cocoon.Data.DataObject data, bool initialState)
        {
        }

        /// <summary>Called when the online level is loaded and the object is registered.</summary>
        public virtual void OnStart()
        {
            _initialState = true;
        }

        /// <summary>Called when another player joined the room.</summary>
        public virtual void OnJoinedRoom(byte playerNr)
        {
        }

        /// <summary>Called when a player left the room, with the room's new master.</summary>
        public virtual void OnLeavedRoom(byte playerNr, byte newMasterNr)
        {
        }

        /// <summary>Called when the connection is gone.</summary>
        public virtual void OnNetworkDestroy()
        {
        }

        /// <summary>True once per send interval.</summary>
        internal bool CheckSendRate()
        {
            float now = Time.time;
            if (now - _lastSendTime < GetNetworkSendInterval())
            {
                return false;
            }
            _lastSendTime = now;
            return true;
        }
    }
}
