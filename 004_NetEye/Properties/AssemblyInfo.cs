using MelonLoader;
using NetEye;

[assembly: MelonInfo(typeof(NetEyeMod), "NetEye", NetEyeMod.UiVersion, "NetEye")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: HarmonyDontPatchAll]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
