// Stand-in for S1API.Entities (another mod): the local player as S1API wraps it.
using UnityEngine;

namespace S1API.Entities
{
    public partial class Player
    {
        private readonly Il2CppScheduleOne.PlayerScripts.Player _player;
        internal Player(Il2CppScheduleOne.PlayerScripts.Player player) { _player = player; }

        /// <summary>The local player, or null before the gameplay scene has one.</summary>
        public static Player Local
        {
            get
            {
                var local = Il2CppScheduleOne.PlayerScripts.Player.Local;
                return local ? new Player(local) : null;
            }
        }

        public Vector3 Position { get => _player.transform.position; set => _player.transform.position = value; }
        public GameObject gameObject => _player.gameObject;
    }
}
