using MelonLoader;

[assembly: MelonInfo(typeof(TheRegulars.RegularsMod), "The Regulars", "1.0.0", "")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
