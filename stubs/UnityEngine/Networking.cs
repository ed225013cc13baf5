// Stand-in for Unity's networking (UnityEngine.Networking): whether this game instance runs the server.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        static NetworkServer()
        {
            EngineDriver.Resetting += () => active = false;
        }

        /// <summary>True on the host or in a solo game; a host sets it when it starts the server.</summary>
        public static bool active { get; set; }
    }
}
