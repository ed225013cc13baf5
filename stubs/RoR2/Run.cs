// Stand-in for Risk of Rain 2: the run, the local users and the network users.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>The current run: it exists from the start of a run until the player leaves it.</summary>
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    public partial class LocalUser
    {
        /// <summary>The body the user controls now; the game sets it when the body spawns.</summary>
        public CharacterBody cachedBody { get; set; }
    }

    public static partial class LocalUserManager
    {
        /// <summary>The users signed in on this machine; a host adds them.</summary>
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        static LocalUserManager()
        {
            EngineDriver.Resetting += localUsersList.Clear;
        }

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
    }
}

namespace RoR2.Networking
{
    /// <summary>One per player in the session, local or remote.</summary>
    public partial class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }
}
