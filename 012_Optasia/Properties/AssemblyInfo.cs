using MelonLoader;

[assembly: MelonInfo(typeof(Optasia.OptasiaMod), "Optasia", Optasia.OptasiaMod.Version, "Optasia")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
