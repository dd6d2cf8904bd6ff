using MelonLoader;

[assembly: MelonInfo(typeof(HylandPointCasino.Core), "Hyland Point Casino", "1.3.0", "Unknown")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
