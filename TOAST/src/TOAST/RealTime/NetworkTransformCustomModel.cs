/*
 * Serializable holder of a single flag for turning transform synchronization on or off.
 */
using System;
using Cocoon;
using UnityEngine;

namespace TOAST.RealTime
{
	[Serializable]
    public class NetworkTransformCustomModel
    {
        public bool SynchronizeEnabled;
    }

}
