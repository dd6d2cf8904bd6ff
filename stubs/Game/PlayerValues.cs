// Stand-in for the player list and the player's synced values (Player.SendValue and its server RPC).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();
        public readonly Dictionary<string, string> SyncedValues = new();

        /// <summary>Sends a named value to the server, which stores it for the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendValue(string variableName, string value, bool sendToOwner)
            => RpcReader___Server_SendValue_3589193952(variableName, value, sendToOwner, Il2CppFishNet.InstanceFinder.ClientManager.Connection);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcReader___Server_SendValue_3589193952(string variableName, string value, bool sendToOwner, Il2CppFishNet.Connection.NetworkConnection conn)
            => RpcLogic___SendValue_3589193952(variableName, value, sendToOwner);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___SendValue_3589193952(string variableName, string value, bool sendToOwner) => SyncedValues[variableName] = value;
    }
}
