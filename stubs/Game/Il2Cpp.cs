// Stand-in for the game's namespace Il2Cpp (where the game's types without a namespace of their own land): 012_Optasia
// imports it; no part calls a type in it.
namespace Il2Cpp
{
    public static class Il2CppNamespace { }
}
