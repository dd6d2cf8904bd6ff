using MelonLoader;

[assembly: MelonInfo(typeof(QuadeMex.Main), "LORVOZA Smart Deal Location", "2.4.8", "DorviDex")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
