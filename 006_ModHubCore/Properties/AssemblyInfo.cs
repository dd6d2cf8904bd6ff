using MelonLoader;

[assembly: MelonInfo(typeof(ModHub.Core.CoreMod), "ModHub Core", "2.0.0", "ModHub")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
