using MelonLoader;

[assembly: MelonInfo(typeof(PoliceResponseOverhaul.PoliceResponseOverhaulMod), "Police Response Overhaul", "1.0.0", "ixlano")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: HarmonyDontPatchAll]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
