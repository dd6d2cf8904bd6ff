// Stand-in for the game's types outside any namespace (Il2Cpp.*): the game manager's world seed.
namespace Il2Cpp.DevUtilities
{
    public partial class GameManager : UnityEngine.MonoBehaviour
    {
        public static int Seed;
    }
}
