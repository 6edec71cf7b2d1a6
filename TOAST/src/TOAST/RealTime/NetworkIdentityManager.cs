using System.Collections.Generic;
using UnityEngine;

namespace TOAST.RealTime
{
    /// <summary>
    /// The registered network objects by ID.
    /// </summary>
    public static class NetworkIdentityManager
    {
        private static readonly Dictionary<int, NetworkIdentity> _networkidentities = new Dictionary<int, NetworkIdentity>();

        /// <summary>Registered identities by ID</summary>
        public static Dictionary<int, NetworkIdentity> Networkidentities
        {
            get { return _networkidentities; }
        }

        /// <summary>
        /// Registers the object's identity for the owner, handing out an ID when it has none, and
        /// collects its behaviours by behaviour ID. False when it has no identity or its ID is
        /// taken by another.
        /// </summary>
        public static bool Register(GameObject gameObject, byte owner)
        {
            NetworkIdentity identity = gameObject == null ? null : gameObject.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return false;
            }

            if (identity.ID < 0)
            {
                identity.ID = NetworkIdentityIDs.GetNetworkIdentityID(owner);
            }

            NetworkIdentity registered;
            if (_networkidentities.TryGetValue(identity.ID, out registered) && registered != identity && registered != null)
            {
                return false;
            }

            identity.OwnerPlayerNr = owner;
            Dictionary<int, NetworkBehaviour> behaviours = new Dictionary<int, NetworkBehaviour>();
            NetworkBehaviour[] components = gameObject.GetComponents<NetworkBehaviour>();
            for (int i = 0; i < components.Length; i++)
            {
                components[i].ID = i;
                behaviours.Add(i, components[i]);
            }
            identity.Behaviors = behaviours;

            _networkidentities[identity.ID] = identity;
            return true;
        }

        /// <summary>Removes the identity with the ID; its GameObject, or null.</summary>
        public static GameObject UnregisterByIdentityID(int id)
        {
            NetworkIdentity identity;
            if (!_networkidentities.TryGetValue(id, out identity))
            {
                return null;
            }
            _networkidentities.Remove(id);
            return identity.gameObject;
        }

        /// <summary>Removes the identities the player owns and returns them.</summary>
        public static List<NetworkIdentity> UnregisterByPlayerNr(byte playerNr)
        {
            List<NetworkIdentity> removed = new List<NetworkIdentity>();
            foreach (NetworkIdentity identity in _networkidentities.Values)
            {
                if (identity.OwnerPlayerNr == playerNr)
                {
                    removed.Add(identity);
                }
            }
            foreach (NetworkIdentity identity in removed)
            {
                _networkidentities.Remove(identity.ID);
            }
            return removed;
        }

        /// <summary>An identity with the ID is registered.</summary>
        public static bool Contains(int id)
        {
            return _networkidentities.ContainsKey(id);
        }

        /// <summary>Forgets every identity.</summary>
        public static void Clear()
        {
            _networkidentities.Clear();
        }
    }

    /// <summary>
    /// Hands out network IDs in a range per owner: owner * IdsPerOwner + a count. Every client
    /// counts the same way, so scene objects registered in the same order get the same IDs, and
    /// an ID tells whether it was handed out for the master (Player.MasterNr).
    /// </summary>
    public static class NetworkIdentityIDs
    {
        /// <summary>Size of each owner's range</summary>
        public const int IdsPerOwner = 1000000;

        private static readonly int[] _next = new int[256];

        /// <summary>Starts every owner's count again.</summary>
        public static void Init()
        {
            System.Array.Clear(_next, 0, _next.Length);
        }

        /// <summary>The next ID of the owner's range.</summary>
        public static int GetNetworkIdentityID(byte owner)
        {
            int count = ++_next[owner];
            if (count >= IdsPerOwner)
            {
                throw new System.InvalidOperationException("No network IDs left for owner " + owner);
            }
            return owner * IdsPerOwner + count;
        }

        /// <summary>The ID lies in the master's range.</summary>
        public static bool IsMasterObjectId(int id)
        {
            return id >= 0 && id / IdsPerOwner == Player.MasterNr;
        }
    }
}
