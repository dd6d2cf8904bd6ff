using MelonLoader;

[assembly: MelonInfo(typeof(TalmeMex.DriftMod), "TalmeMex", "1.0.0", "TalmeMex")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
