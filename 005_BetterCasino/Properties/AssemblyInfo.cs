using MelonLoader;

[assembly: MelonInfo(typeof(BetterCasino.Core), "Better Casino", "1.0.0", "BetterCasino")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
