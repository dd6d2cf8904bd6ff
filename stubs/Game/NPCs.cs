// Stand-in for the game's NPCs, their movement and avatar ragdoll (Il2CppScheduleOne.NPCs, .AvatarFramework).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public bool IsInVehicle;
        public NPCMovement Movement;
        public AvatarFramework.Avatar Avatar;
    }

    public partial class NPCMovement : MonoBehaviour
    {
        /// <summary>Ragdolls the NPC's avatar: its bodies stop being kinematic (the force is left to a physics engine there is none of).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateRagdoll_Server(Vector3 ragdollForcePoint, Vector3 ragdollForceDir, float ragdollForceMagnitude)
        {
            var avatar = GetComponentInParent<NPC>()?.Avatar;
            if (avatar == null || avatar.Ragdoll == null) return;
            avatar.Ragdolled = true;
            foreach (var rb in avatar.Ragdoll.Rigidbodies) rb.isKinematic = false;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public partial class Avatar : MonoBehaviour
    {
        public Ragdoll Ragdoll;
        public bool Ragdolled;
        public Ragdoll ActiveRagdoll => Ragdolled ? Ragdoll : null;
    }

    public partial class Ragdoll : MonoBehaviour
    {
        public Rigidbody[] Rigidbodies = new Rigidbody[0];
    }
}
