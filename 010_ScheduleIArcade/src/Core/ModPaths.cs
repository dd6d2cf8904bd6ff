/*
 * Builds the paths of the mod's shipped files under MelonLoader's Mods directory, recomputed with
 * Path.Combine on each read.
 */
using System.IO;
using MelonLoader.Utils;
using ScheduleIArcade.Utils;

namespace ScheduleIArcade.Core;

/// <summary>Files the mod ships in Mods/ScheduleIArcade.</summary>
internal static class ModPaths
{
    public static string ModFolder => Path.Combine(MelonEnvironment.ModsDirectory, Constants.ModFolderName);
    public static string BundlePath => Path.Combine(ModFolder, Constants.BundleFileName);
    public static string AmbiencePath => Path.Combine(ModFolder, Constants.AmbienceFileName);
    /// <summary>
    /// The mesh, layout and texture paths all sit in this subfolder of the mod folder.
    /// </summary>
    public static string RawSceneFolder => Path.Combine(ModFolder, "RawScene");
    public static string RawSceneMeshPath => Path.Combine(RawSceneFolder, "arcade_scene.s1araw");
    public static string RawSceneLayoutPath => Path.Combine(RawSceneFolder, "arcade_layout.txt");
    public static string RawSceneTexturesRoot => Path.Combine(RawSceneFolder, "Textures");
}
