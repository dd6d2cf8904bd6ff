// Stand-in for the game's avatars (Il2CppScheduleOne.AvatarFramework, Avatar.AvatarAppearance, impostors, avatar animation): visibility and cull state only.
using Il2CppScheduleOne.Avatar;
using Il2CppScheduleOne.Avatar.Impostors;
using Il2CppScheduleOne.AvatarFramework.Animation;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>A character's body: its container of meshes, appearance, impostor (far stand-in) and animation.</summary>
    public partial class Avatar : MonoBehaviour
    {
        public Transform BodyContainer;
        public AvatarAppearance Appearance;
        public AvatarImpostor _impostor;
        public AvatarAnimation Animation;
        /// <summary>Set by the game when the avatar is far from the player: the body is hidden, the impostor shows.</summary>
        public bool IsCulled;

        /// <summary>Culls the avatar as the game does at a distance: body off, impostor on.</summary>
        public void Cull()
        {
            IsCulled = true;
            if (BodyContainer) BodyContainer.gameObject.SetActive(false);
            if (_impostor) _impostor.Enable();
            if (Animation) Animation.RefreshAnimatorActive();
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public partial class AvatarAnimation : MonoBehaviour
    {
        public Avatar avatar;
        public Animator _animator;

        /// <summary>The animator runs while the avatar's body shows.</summary>
        public void RefreshAnimatorActive() { if (_animator) _animator.enabled = avatar == null || !avatar.IsCulled; }
    }
}

namespace Il2CppScheduleOne.Avatar
{
    public partial class AvatarAppearance : MonoBehaviour
    {
        public SkinnedMeshRenderer[] _bodyMeshes = new SkinnedMeshRenderer[0];
        public SkinnedMeshRenderer _faceMesh;
    }
}

namespace Il2CppScheduleOne.Avatar.Impostors
{
    public partial class AvatarImpostor : MonoBehaviour
    {
        public bool _impostorSet;
        public void Enable() { _impostorSet = true; gameObject.SetActive(true); }
    }
}
