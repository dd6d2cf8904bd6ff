using MelonLoader;
using ScheduleIArcade.Utils;

[assembly: MelonInfo(typeof(ScheduleIArcade.ScheduleIArcadeMod), Constants.ModName, Constants.ModVersion, Constants.ModAuthor)]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
